/*
 * Holds the process-wide licensing state (edition, object limit and the authorization flag that
 * IsLicensed reports) and the checks that set it. ApplyLicense accepts only the stored user tag
 * and copies the configured edition and limit. Validate first rejects an expired product when
 * expiry is enabled. In blocking mode it then starts a background CheckAuth thread; otherwise it
 * checks an assembly name field against m_licenceExp on the spot. CheckAuth gathers host details
 * through ValBuilder and then calls a web service: once for the free edition, or every
 * threadInterval for other editions, writing each answer into isAuthorized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using StriveEngine;

using WebServiceProxy;
using Sockets;
using HostInfo;
using Network;

namespace Licensing
{
    internal static class ServerLimits
    {
        private const string webUrl = "http://203.0.113.10/AuthorizeService.asmx";
        public const string FreeUserTag = "FreeUser";
        const int threadInterval = 300000; //5 minutes
        internal static SocketMode validationMode = SocketMode.Blocking;
        private static string m_licenceExp = TextHelper.DecodeBase64Text("");
        private static string m_userName = TextHelper.DecodeBase64Text("RgByAGUAZQBVAHMAZQByAA==");
        private static VersionType m_version = VersionType.Free;
        private static int m_objMax = 10;
        private static string m_productName = TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUA");
        private static bool expiryEnabled = false;
        private static DateTime expiryDate = DateTime.Parse(TextHelper.DecodeBase64Text("MgAwADEANAAtADAAMQAtADAAMQAgADAAMAA6ADAAMAA6ADAAMAA="));
        /// <summary>
        /// Starts equal to m_objMax; ApplyLicense and the non-blocking branch of Validate overwrite
        /// it with m_objMax.
        /// </summary>
        internal static int currentLimit = 10;
        private static int sessionNumber = 0;
        private static string m_errMsg = TextHelper.DecodeBase64Text("SQBuAHYAYQBsAGkAZAAgAGEAdQB0AGgAbwByAGkAegBlAGQAIABFAFMARgByAGEAbQBlAHcAbwByAGsAIAB1AHMAZQByACAALgBwAGwAZQBhAHMAZQAgAGMAbwBuAHQAYQBjAHQAIABtAGEAcwB0AGUAcgBAAG8AcgBhAHkAYwBuAC4AYwBvAG0ALgA=");
        private static VersionType currentVersion = VersionType.Free;
        /// <summary>
        /// Written by the CheckAuth background thread and read from other threads, so it is
        /// volatile. It starts true, so the process counts as authorized until a check writes
        /// false.
        /// </summary>
        private static volatile bool isAuthorized = true;
        private static string licenseData = "";
        private static string primaryIp = "";
        private static string wmiIp = "";
        private static string shellPath = "";

        public static string GetProductName()
        {
            return m_productName;
        }

        public static string GetUserType()
        {
            return m_userName;
        }

        public static bool IsLicensed()
        {
            return isAuthorized;
        }

        public static void ApplyLicense(string a, string b)
        {
            // The tag is checked before any field changes, so a rejected call leaves the edition,
            // limit and license data as they were.
            if (a != GetUserType())
                throw new Exception(m_errMsg);
            currentVersion = m_version;
            currentLimit = m_objMax;
            licenseData = b;
        }

        /// <summary>
        /// Uses the local clock only; the background check in CheckAuth uses GetNetworkTime
        /// instead.
        /// </summary>
        internal static void CheckExpiry()
        {
            if (expiryEnabled)
            {
                if (DateTime.Now > expiryDate)
                {
                    throw new Exception(TextHelper.DecodeBase64Text("UAByAG8AZAB1AGMAdAAgAGkAcwAgAGUAeABwAGkAcgBlAGQAIQAgAHAAbABlAGEAcwBlACAAYwBvAG4AdABhAGMAdAAgAHQAbwAgAHcAdwB3AC4AbwByAGEAeQBjAG4ALgBjAG8AbQA="));
                }
            }
        }

        internal static void Validate()
        {
            if (expiryEnabled)
            {
                if (DateTime.Now > expiryDate)
                {
                    throw new Exception(TextHelper.DecodeBase64Text("UAByAG8AZAB1AGMAdAAgAGkAcwAgAGUAeABwAGkAcgBlAGQAIQAgAHAAbABlAGEAcwBlACAAYwBvAG4AdABhAGMAdAAgAHQAbwAgAHcAdwB3AC4AbwByAGEAeQBjAG4ALgBjAG8AbQA="));
                }
            }
            // In blocking mode Validate returns at once and isAuthorized keeps its previous value
            // until the thread writes to it. The other branch decides synchronously and throws on
            // failure.
            if (validationMode == SocketMode.Blocking)
            {
                CbDelegate cd = new CbDelegate(CheckAuth);
                Thread checker = new Thread(new ThreadStart(cd));
                // Background, so the endless polling loop in CheckAuth does not keep the process
                // alive on shutdown.
                checker.IsBackground = true;
                checker.Start();
            }
            else
            {
                currentVersion = m_version;
                currentLimit = m_objMax;
                isAuthorized = FindAssembly(m_licenceExp);
                if (!isAuthorized)
                    throw new Exception(m_errMsg + TextHelper.DecodeBase64Text("IABFAHIAcgBvAHIAQwBvAGQAZQA6ADQAMAAxAA=="));
            }
        }

        internal static bool FindAssembly(string expected)
        {
            // When the user type matches the decoded key, every loaded assembly is scanned and the
            // first match wins; otherwise only the entry assembly is checked.
            if (m_userName == TextHelper.DecodeBase64Text(""))
            {
                Assembly[] assembllies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asy in assembllies)
                {
                    if (IsCallingAssemblyAuthorized(asy, expected))
                        return true;
                }
                return false;
            }
            else
            {
                Assembly asy = Assembly.GetEntryAssembly();
                return IsCallingAssemblyAuthorized(asy, expected);
            }
        }

        private static bool IsCallingAssemblyAuthorized(Assembly asy, string expected)
        {
            string actual = null;
            // Splits the full name on commas and trims each part, then takes the text after the
            // key prefix in the first part that starts with it. If no part matches, actual stays
            // null and the result is true only when expected is null.
            string[] splitAssemblyName = asy.FullName.Split(new char[] { ',' });
            string key = TextHelper.DecodeBase64Text("");
            foreach (string part in splitAssemblyName)
            {
                string keyValue = part.Trim();
                if (keyValue.StartsWith(key))
                {
                    actual = keyValue.Substring(key.Length);
                    break;
                }
            }
            return actual == expected;
        }

        private static void ValBuilder()
        {
            // Any failure here is swallowed, so CheckAuth still makes its service call with
            // whatever fields were filled before the exception.
            try
            {
                Random seed = new Random();
                // A new number in the range 1000000 to 4999999 is drawn on each run and sent with
                // every service call.
                sessionNumber = seed.Next(1000000, 5000000);

                IList<string> wmiAddresses = HostDetails.GetWmiIpAddresses();
                if (wmiAddresses != null && wmiAddresses.Count > 0)
                {
                    wmiIp = wmiAddresses[0];
                }
                primaryIp = NetworkHelper.GetPrimaryIpAddress();
                // Retried once; primaryIp can still be null afterwards.
                if (primaryIp == null)
                    primaryIp = NetworkHelper.GetPrimaryIpAddress();
                shellPath = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName;
            }
            catch (Exception)
            {
            }
        }

        private static void CheckAuth()
        {
            DateTime gTime;
            if (expiryEnabled)
            {
                // Expiry here is judged by network time, which falls back to the local clock when
                // the service call fails.
                gTime = GetNetworkTime();
                if (gTime >= expiryDate)
                {
                    isAuthorized = false;
                    return;
                }
            }
            ValBuilder();

            bool flag;
            // Free edition: a single call whose result is ignored, so isAuthorized is not changed
            // by this path.
            if (currentVersion == VersionType.Free)
            {
                try
                {
                    string webUrl = TextHelper.DecodeBase64Text("aAB0AHQAcAA6AC8ALwA1ADkALgAxADQANQAuADEANwA1AC4AMQA2ADMALwBBAHUAdABoAG8AcgBpAHoAZQBTAGUAcgB2AGkAYwBlAC4AYQBzAG0AeAA=");
                    string webFun = TextHelper.DecodeBase64Text("QQBsAGwAbwB3AFQAbwBTAHQAYQByAHQA");
                    WebServiceLoader.CallService(webUrl, webFun, new object[]
                    { sessionNumber, GetProductName(), shellPath, GetUserType(), licenseData, primaryIp, wmiIp });
                }
                catch
                {
                }
            }
            else
            {
                while (true)
                {
                    // Reset to true each round, so a call that throws leaves the process
                    // authorized; only a false answer from the service revokes it.
                    flag = true;
                    try
                    {
                        string webUrl = TextHelper.DecodeBase64Text("aAB0AHQAcAA6AC8ALwA1ADkALgAxADQANQAuADEANwA1AC4AMQA2ADMALwBBAHUAdABoAG8AcgBpAHoAZQBTAGUAcgB2AGkAYwBlAC4AYQBzAG0AeAA=");
                        string webFun = TextHelper.DecodeBase64Text("QwBoAGUAYwBrAEEAdQB0AGgAbwByAGkAegBlAGQAVQBzAGUAcgA=");
                        flag = (bool)WebServiceLoader.CallService(webUrl, webFun, new object[] {
                        sessionNumber, GetProductName(), shellPath, GetUserType(), licenseData, primaryIp, wmiIp });
                    }
                    catch (Exception)
                    {
                    }
                    isAuthorized = flag;
                    // The loop has no exit; it repeats once per threadInterval for the life of the
                    // process.
                    Thread.Sleep(threadInterval);
                }
            }
        }

        public static DateTime GetNetworkTime()
        {
            DateTime currentTime = DateTime.Now;
            try
            {
                // Any failure, including a result that cannot be cast to DateTime, leaves the
                // local time set above.
                currentTime = (DateTime)WebServiceLoader.CallService
                    (TextHelper.DecodeBase64Text("aAB0AHQAcAA6AC8ALwA1ADkALgAxADQANQAuADEANwA1AC4AMQA2ADMALwBBAHUAdABoAG8AcgBpAHoAZQBTAGUAcgB2AGkAYwBlAC4AYQBzAG0AeAA="), TextHelper.DecodeBase64Text(""), null);
            }
            catch (Exception)
            {
            }
            return currentTime;
        }

        public static VersionType GetLicenseType()
        {
            return currentVersion;
        }
    }
}
