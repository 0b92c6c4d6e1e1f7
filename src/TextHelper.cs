/*
 * Static helpers: DecodeBase64Text turns base64 into UTF-16 little-endian text, ComplementChars
 * maps each char to 255 minus its low byte, and the rest return fixed values or do nothing.
 */
using System;

internal class TextHelper
{
    internal static void ApplyFlag(bool flag) { }

    internal static string ComplementChars(string text)
    {
        string result = "";
        for (int index = 0; index < text.Length; index++)
            result += (char)(255 - (byte)text[index]);
        return result;
    }

    internal static string DecodeBase64Text(string text)
    {
        byte[] bytes = Convert.FromBase64String(text);
        return System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
    }

    internal static int GetDefaultInt()
    {
        return 0;
    }

    internal static object GetNullObject()
    {
        return null;
    }

    internal static void DoNothing() { }
}
