namespace StriveEngine
{
    /// <summary>
    /// Callback without arguments, used by events and background work.
    /// </summary>
    public delegate void CbDelegate();

    /// <summary>
    /// Callback with one argument.
    /// </summary>
    public delegate void CbDelegate<T>(T obj);

    /// <summary>
    /// Callback with two arguments.
    /// </summary>
    public delegate void CbDelegate<T1, T2>(T1 obj1, T2 obj2);
}
