/*
 * Manages the HTTP Server API's URL ACL store: it reserves and removes URL prefixes for a given
 * SDDL and lists existing reservations. The constructor opens the API in configuration mode, and
 * every public operation calls Initialize again, which does nothing once the open has succeeded.
 * Each native call that returns a status code goes through ExceptionWrapper, which turns a nonzero
 * code into a logged Win32Exception. Listing walks the store entry by entry using a token.
 * Reserving and removing marshal a URLACL_SET record into unmanaged memory and free it after the
 * call. Dispose closes the API with the same configuration flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace Obrotro.MetaInstaller
{
    public class HttpApi : IDisposable
    {
        /// <summary>
        /// The value 2 is HTTP_INITIALIZE_CONFIG, which opens the API for configuration calls
        /// instead of request serving; HttpTerminate must receive the same flag.
        /// </summary>
        const uint HttpInitializeConfig = 2;

        public HttpApi()
        {
            Initialize();
        }
        /// <summary>
        /// Set only after HttpInitialize succeeds, so Dispose calls HttpTerminate only for an API
        /// that was actually opened.
        /// </summary>
        bool initialized = false;
        /// <summary>
        /// The finalizer passes false, so it never calls HttpTerminate; only an explicit Dispose
        /// releases the API.
        /// </summary>
        ~HttpApi()
        {
            Dispose(false);
        }

        /// <summary>
        /// If HttpInitialize fails, ExceptionWrapper throws before the flag is set, so the next
        /// public call tries again.
        /// </summary>
        void Initialize()
        {
            if (!initialized)
            {
                ExceptionWrapper(HttpInitialize);
                initialized = true;
            }
        }

        delegate UInt32 CallWrapper();

        /// <summary>
        /// Runs a native call whose return value is a Win32 error code: 0 means success, and
        /// anything else becomes a Win32Exception. Both that and any other exception are logged
        /// with the delegate's method and rethrown unchanged, so callers can still read
        /// NativeErrorCode.
        /// </summary>
        static void ExceptionWrapper(CallWrapper operation)
        {
            try
            {
                UInt32 result = operation();
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(Convert.ToInt32(result));
                }
            }
            catch (System.ComponentModel.Win32Exception win32)
            {
                Log.TraceMsg("Operation '{0}' result ({1}) message ({2})", operation.Method, win32.NativeErrorCode, win32.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Operation '{0}' exception: {1}", operation.Method, ex);
                throw;
            }
        }

        /// <summary>
        /// Values for the sddl parameter: each is a DACL with a single allow ACE granting generic
        /// execute (GX) to the SID at its end.
        /// </summary>
        public static class SampleDescriptors
        {
            public const string NetworkService = "D:(A;;GX;;;S-1-5-20)";

            public const string WorkstationAgentService = "D:(A;;GX;;;S-1-5-80-3034156332-2544749427-1608259134-1317875859-4063208518)";
        }


        /// <summary>
        /// The existence check is an exact, case-sensitive match against the enumerated prefixes,
        /// so a prefix that differs only in case is treated as new.
        /// </summary>
        public void ReserveUrl(string url, string sddl)
        {
            Log.TraceMsg("ReserveUrl(url={0}, sddl={1})", url, sddl);

            Initialize();

            // For some reason the HttpSetServiceConfiguration function returns the error ERROR_ALREADY_EXISTS 
            // when the given URL entry already exists under the service configuration SPECIAL queue. 
            // This forces me to check the URL first before re-trying to reserve the same port again.

            if (!EnumerateUrlReservations().Contains(url))
            {
                try
                {
                    // Because ERROR_ALREADY_EXISTS is swallowed below, a prefix that appears
                    // between the enumeration and this call still counts as success.
                    ExceptionWrapper(() => HttpSetServiceConfigurationWrapper(url, sddl));
                    Log.TraceMsg("Finished reserving url={0}", url);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // If URL already exists, ignore this error.
                    if (ex.NativeErrorCode != (int)UnsafeNativeMethods.WinErrorCode.ERROR_ALREADY_EXISTS)
                    {
                        throw; // If it is some other error, raise an exception.
                    }
                }
            }
            else
            {
                Log.TraceMsg("url={0} already reserved. Taking no action.", url);
            }
        }

        /// <summary>
        /// Deletes only when url appears exactly in the store; otherwise it logs and returns. The
        /// sddl is packed into the delete record together with the URL.
        /// </summary>
        public void RemoveUrlReservation(string url, string sddl)
        {
            Log.TraceMsg("RemoveUrlReservation(url={0}, sddl={1})", url, sddl);

            Initialize();

            if (EnumerateUrlReservations().Contains(url))
            {
                ExceptionWrapper(() => HttpDeleteServiceConfigurationWrapper(url, sddl));
                
                Log.TraceMsg("Finished removing url={0}", url);
            }
            else
            {
                Log.TraceMsg("url={0} not found in list of reserved URL's. Taking no action.", url);
            }
        }

        public void ReserveUrls(IList<ComponentUrl> inputUrls, string sddl)
        {
            Log.TraceMsg("ReserveUrls(inputUrls.Count={0}, sddl={1})", inputUrls.Count, sddl);

            Initialize();

            // For some reason the HttpSetServiceConfiguration function returns the error ERROR_ALREADY_EXISTS 
            // when the given URL entry already exists under the service configuration SPECIAL queue. 
            // This forces me to check the URL first before re-trying to reserve the same port again.

            ICollection<string> urls = EnumerateUrlReservations();

            // The snapshot is taken again after each entry that changes the store. The removals and
            // reservations below also enumerate the store again on their own.
            foreach (ComponentUrl componentUrl in inputUrls)
            {
                // If the URL does not exists, proceed with reservation.

                if (!urls.Contains(componentUrl.Url) || componentUrl.SslUrl != null && !urls.Contains(componentUrl.SslUrl))
                {
                    // The same stsrealm:port6057 URL could be occupied by one of the ARR roles with a different port.
                    // Remove such entries to ensure a clean URL reservation from our side.
                    foreach (string occupiedUrl in urls)
                    {
                        // This is a substring test. When only SslUrl is missing, it can match the
                        // entry's own existing Url, which is then deleted and re-added by
                        // ReserveUrl, because ReserveUrl enumerates the store again.
                        if (occupiedUrl.Contains(componentUrl.Path))
                        {
                            RemoveUrlReservation(occupiedUrl, sddl);
                        }
                    }

                    // Reserve the URL.
                    ReserveUrl(componentUrl.Url, sddl);
                    if (componentUrl.SslUrl != null)
                    {
                        ReserveUrl(componentUrl.SslUrl, sddl);
                    }

                    urls = EnumerateUrlReservations();
                }
            }
        }

        /// <summary>
        /// Calls GetNextUrl with tokens 0, 1, 2 and so on until it returns null at
        /// ERROR_NO_MORE_ITEMS. Any other failure is logged and rethrown, so callers never receive
        /// a partial list.
        /// </summary>
        static ICollection<string> EnumerateUrlReservations()
        {
            ICollection<string> urls = new System.Collections.Generic.List<string>();

            UInt32 queryToken = 0;

            try
            {
                string url = null;
                while ((url = GetNextUrl(queryToken++)) != null)
                {
                    urls.Add(url);
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("GetNextUrl exception: {0}", ex);
                throw;
            }

            return urls;
        }

        static UInt32 HttpInitialize()
        {
            return NativeMethods.HttpInitialize(NativeMethods.version, HttpInitializeConfig, IntPtr.Zero);
        }

        static UInt32 HttpTerminate()
        {
            return NativeMethods.HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the URL prefix at position token in the store. The first query passes a
        /// zero-length output buffer to learn the required size through bufferReturnLength. On
        /// ERROR_INSUFFICIENT_BUFFER it reallocates to that size and queries again. It returns null
        /// past the last entry and throws for any other code.
        /// </summary>
        static string GetNextUrl(UInt32 token)
        {
            string ret = null;

            NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY query = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY();
            query.QueryDesc = NativeMethods.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
            // The key is empty because a Next query selects its entry by dwToken, not by URL.
            query.KeyDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_KEY("");
            query.dwToken = token;

            int querySize = Marshal.SizeOf(typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY));
            IntPtr queryPtr = Marshal.AllocCoTaskMem(querySize);
            Marshal.StructureToPtr(query, queryPtr, false);

            // Starting with an allocation means the finally block has a single pointer to free on
            // every path, including after the reallocation replaces it.
            IntPtr outBufferPtr = Marshal.AllocCoTaskMem(0);

            try
            {
                uint result;

                int bufferReturnLength;
                result = NativeMethods.HttpQueryServiceConfiguration(
                                                        IntPtr.Zero,
                                                        NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                        queryPtr,
                                                        querySize,
                                                        outBufferPtr,
                                                        0,
                                                        out bufferReturnLength,
                                                        IntPtr.Zero);

                // Insufficient buffer. Allocate more.
                if (result == (int)UnsafeNativeMethods.WinErrorCode.ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeCoTaskMem(outBufferPtr);
                    outBufferPtr = Marshal.AllocCoTaskMem(bufferReturnLength);

                    result = NativeMethods.HttpQueryServiceConfiguration(
                                                                    IntPtr.Zero,
                                                                    NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                                    queryPtr,
                                                                    querySize,
                                                                    outBufferPtr,
                                                                    bufferReturnLength,
                                                                    out bufferReturnLength,
                                                                    IntPtr.Zero);
                }

                Marshal.FreeCoTaskMem(queryPtr);

                // Success. Extract the result
                if (result == (int)UnsafeNativeMethods.WinErrorCode.ERROR_SUCCESS)
                {
                    // The output buffer begins with a URLACL_SET record. Only its UrlPrefix is
                    // kept, read into the managed struct before finally frees the buffer.
                    NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET ret2 =
                        (NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(outBufferPtr, typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET));

                    // Note: We are ignoring the SDDLs associated with each reservation for the time being. Right now it is only needed for querying URL's
                    ret = ret2.KeyDesc.UrlPrefix;
                }
                // No more data
                else if (result == (int)UnsafeNativeMethods.WinErrorCode.ERROR_NO_MORE_ITEMS)
                {
                    // Reached the end of the list.
                    ret = null;
                }
                // If result is some kind of failure, throw an error
                else
                {
                    throw new System.ComponentModel.Win32Exception(Convert.ToInt32(result),"HttpQueryServiceConfiguration failed");
                }

                return ret;
            }
            finally
            {
                Marshal.FreeCoTaskMem(outBufferPtr);
            }
        }

        /// <summary>
        /// Packs url and sddl into unmanaged memory and submits them as a new URL ACL entry. It
        /// frees the buffer and returns the raw status for ExceptionWrapper to judge.
        /// </summary>
        static UInt32 HttpSetServiceConfigurationWrapper(string url, string sddl)
        {
            ConfigRecord record = GetConfig(url, sddl);

            uint result = NativeMethods.HttpSetServiceConfiguration(
                                                IntPtr.Zero, 
                                                NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, 
                                                record.InputConfigInfo, 
                                                record.Size, 
                                                IntPtr.Zero);

            Marshal.FreeCoTaskMem(record.InputConfigInfo);
            return result;
        }

        /// <summary>
        /// Mirrors the set wrapper, but deletes the entry matching the packed url and sddl.
        /// </summary>
        static UInt32 HttpDeleteServiceConfigurationWrapper(string url, string sddl)
        {
            ConfigRecord record = GetConfig(url, sddl);

            uint result = NativeMethods.HttpDeleteServiceConfiguration(
                                                IntPtr.Zero,
                                                NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                record.InputConfigInfo,
                                                record.Size,
                                                IntPtr.Zero);

            Marshal.FreeCoTaskMem(record.InputConfigInfo);
            return result;
        }


        /// <summary>
        /// Marshals a URLACL_SET built from url and sddl into a CoTaskMem buffer sized for the
        /// struct. The caller owns InputConfigInfo and must free it with FreeCoTaskMem after the
        /// native call.
        /// </summary>
        static ConfigRecord GetConfig(string url, string sddl)
        {
            NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET config = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET();
            config.KeyDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_KEY(url);
            config.ParamDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_PARAM(sddl);

            int size = Marshal.SizeOf(typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET));
            IntPtr bufferPtr = Marshal.AllocCoTaskMem(size);
            Marshal.StructureToPtr(config, bufferPtr, false);

            return new ConfigRecord() {
                InputConfigInfo = bufferPtr,
                Size = Marshal.SizeOf(config),
                Config = config
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// HttpTerminate's status code is discarded; only thrown exceptions are logged. Clearing
        /// the flag makes a second Dispose do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && initialized)
            {
                try
                {
                    HttpTerminate();
                }
                catch (Exception e)
                {
                    Log.TraceErr("exception in HttpApi.cs Dispose() " + e);
                }
                initialized = false;
            }
        }

        /// <summary>
        /// Carries the unmanaged record pointer, its byte size and the managed struct it came from,
        /// from GetConfig to the set and delete wrappers.
        /// </summary>
        class ConfigRecord
        {
            public IntPtr InputConfigInfo
            {
                get;
                set;
            }

            public int Size
            {
                get;
                set;
            }

            public NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET Config
            {
                get;
                set;
            }
        }
    }
}
