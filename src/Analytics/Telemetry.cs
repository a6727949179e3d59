/*
 * Provides JSON round-tripping through DataContractJsonSerializer, registry-backed installer
 * settings, and small helpers that build deterministic GUIDs and short code strings.
 * JsonSerialiser turns objects into UTF-8 JSON text and back, and ObjectFromFile turns read or
 * parse failures into default(T). RegSettings reads and writes named values under one fixed
 * registry key through RegistryUtilities. It creates the machine ID on first request and stores
 * it, so later calls return the same value. Utils hashes a namespace GUID with a seed into a GUID
 * and maps small integers or four flags to single characters.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Obrotro.MetaInstaller.Analytics
{
    public static class JsonSerialiser
    {
        /// <summary>
        /// Serialmize object to JSON string
        /// Required the dataObject have DataContractAttribute
        /// </summary>
        /// <typeparam name="T">dataObject type </typeparam>
        /// <param name="obj">dataObject</param>
        /// <returns></returns>
        public static string ToJson<T>(T obj)
        {
            // The serializer is built for the declared type T rather than the runtime type of obj,
            // so T must carry the data-contract attributes the summary asks for.
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                jsonSerializer.WriteObject(stream, obj);
                // ToArray copies only the written bytes, and they are decoded as UTF-8 because
                // that is the encoding the JSON serializer writes.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T ToObject<T>(string jsonStr)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

            // The string is re-encoded as UTF-8 so ReadObject sees the same bytes ToJson produced;
            // a null jsonStr makes GetBytes throw before any parsing.
            using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
            {
                return (T)serializer.ReadObject(mem);
            }
        }

        /// <summary>
        /// Reads the whole file as text and deserializes it. A missing file, a read error or
        /// malformed JSON is logged and turned into default(T), so callers must test for null on
        /// reference types instead of catching.
        /// </summary>
        public static T ObjectFromFile<T>(string filepath)
        {
            try
            {
               return ToObject<T>(File.ReadAllText(filepath));
            }
            catch (System.Exception ex)
            {
                Log.TraceMsg("\tex\t ObjectFromFile:{0}\r\n\tex:\t{1}",filepath,ex);
            }
            return default(T);
        }
    }

    /// <summary>
    /// Every method here addresses the one key MetaInstallerRegistryKey and differs only in the
    /// value name it reads, writes or deletes.
    /// </summary>
    public static class RegSettings
    {
        public const string MetaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";
        public const string MachineIdKey = "MachineID";
        public const string MacKey = "Mac";
        private const string SystemIdKey = "SMBIOSID";
        public const string VdaEnvironmentKey = "VdaEnvironment";
        private const string SendExperienceMetricsIdKey = "SendExperienceMetrics";

        /// <summary>
        /// Returns 1 when the value is absent. A value that is not a boxed int, for example a
        /// string, makes the unboxing cast throw; that exception is swallowed, so the result also
        /// stays 1.
        /// </summary>
        public static int GetSendExperienceMetrics()
        {
            var rlt = 1;
            var sendExperienceMetrics = RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            try
            {
                rlt = (int)(sendExperienceMetrics ?? 1);
            }
            catch (System.Exception)
            {
            }
            return rlt;
        }
        public static void SetSendExperienceMetrics(int val = 1)
        {
            RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey, val, Microsoft.Win32.RegistryValueKind.DWord);
        }

        /// <summary>
        /// Removes four named values first and then the whole key tree under LocalMachine.
        /// DeleteSubKeyTree throws ArgumentException when the key is already gone, which is
        /// ignored, while other failures such as access denied are only logged.
        /// </summary>
        public static void DeleteRegSettings()
        {
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, SendExperienceMetricsIdKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, MachineIdKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, VdaEnvironmentKey);
            RegistryUtilities.DeleteRegValue(MetaInstallerRegistryKey, MacKey);

            try
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(MetaInstallerRegistryKey);
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.Exception exp)
            {
                Log.TraceException(exp);
            }
        }

        /// <summary>
        /// Returns the stored machine ID when one exists. Otherwise it derives a GUID from the MAC
        /// address, formats it as "D" (32 hex digits in hyphenated groups, no braces) and stores
        /// it, so the value stays fixed even if the MAC later changes.
        /// </summary>
        public static string GetRegisterMachineId()
        {
            if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, MachineIdKey))
            {
                return (string)RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, MachineIdKey);
            }

            var machineId = EnvironmentTools.GetMacMachineId(CoreUtilities.GetMacAddress()).ToString("D");
            RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, MachineIdKey, machineId, Microsoft.Win32.RegistryValueKind.String);
            return machineId;
        }

        /// <summary>
        /// An empty key or value, or a registry value that does not exist, yields bydefault. An
        /// existing value is compared case-insensitively, so stored "Cloud" matches "cloud", while
        /// a non-string value yields false.
        /// </summary>
        public static bool IsMatch(string key, string value, bool bydefault = true)
        {
            if(string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                return bydefault;
            
            if (RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, key))
            {
                var v = RegistryUtilities.GetRegValue(MetaInstallerRegistryKey, key) as string;
                return v != null && v.Equals(value, System.StringComparison.OrdinalIgnoreCase);
            }

            return bydefault;
        }
        /// <summary>
        /// Writes only when the value is not already present, so the first registration wins and a
        /// later call with a different value leaves it unchanged; write failures are logged, not
        /// thrown.
        /// </summary>
        public static void Register(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                return;

            if(!RegistryUtilities.CheckRegKeyRegValueExists(MetaInstallerRegistryKey, key))
            {
                try
                {
                    RegistryUtilities.SetRegValue(MetaInstallerRegistryKey, key, value, Microsoft.Win32.RegistryValueKind.String);
                }
                catch (System.Exception e)
                {
                    Log.TraceErr("Register({0},{1}) failed:{2}", key, value, e.Message);
                }
            }
        }
    }
    
    public abstract class Utils
    {
        public const string MetaInstallerNamespaceId = "B612EB9E-088D-4FBB-9AF5-8BB47137621C";

        /// <summary>
        /// StringToGuid use SHA256 to generate Guid, should always give the same output for the same input.
        /// </summary>
        /// <param name="seed"></param>
        /// <param name="namespaceId">Domain to seed the GUID, this will be unique per domain package.</param>
        /// <returns></returns>
        public static System.Guid StringToGuid(string seed, string  namespaceId = MetaInstallerNamespaceId)
        {
            // Null or empty seeds map to Guid.Empty rather than to a hash, so all of them compare
            // equal.
            if (string.IsNullOrEmpty(seed))
            {
                return System.Guid.Empty;
            }

            var seedBytes = Encoding.UTF8.GetBytes(seed);
            // The namespace GUID's 16 bytes come first and the seed's UTF-8 bytes follow, so the
            // same seed under another namespaceId hashes to a different GUID. A namespaceId that
            // is not a valid GUID string makes the Guid constructor throw.
            var bytes = new System.Guid(namespaceId).ToByteArray().Concat(seedBytes).ToArray();

            byte[] hash;
            using (var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                hash = sha256.ComputeHash(bytes);
            }

            var guid = new byte[16];
            // Only the first 16 of the 32 hash bytes are kept, the size of a GUID.
            System.Array.Copy(hash, 0, guid, 0, 16);

            // Mark it as a V5 guid not a V1
            guid[6] = (byte)((guid[6] & 0x0f) | 0x50);
            // Keeps the low six bits of byte 8 and sets the top two to binary 10, the RFC 4122
            // variant, alongside the version nibble written into byte 6.
            guid[8] = (byte)((guid[8] & 0x3f) | 0x80);

            return new System.Guid(guid);
        }

        /// <summary>
        /// Generate a simple random string of specified length, match regex [A-Z0-9]
        /// </summary>
        /// <returns></returns>
        public static string RandomString(int length = 2)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var stringChars = new char[length];
            // A length of 0 returns an empty string, and a negative length throws when the array
            // is allocated.
            var random = new System.Random();

            for (int i = 0; i < stringChars.Length; i++)
            {
                stringChars[i] = chars[random.Next(chars.Length)];
            }

            return new string(stringChars);
        }

        /// <summary>
        /// Yields flag when value is true and default(T) otherwise, for example 0 for an int flag.
        /// </summary>
        private static T GetFlag<T>(bool value, T flag)
        {
            if(!value)
                return default(T);
            return flag;
        }

        public const string HexChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ[";
        /// <summary>
        /// Maps 0–9 to digits and 10–71 to the character with code num+55. For example, 10 gives
        /// 'A', 35 gives 'Z', 36 gives '[' and 71 gives '~'; values outside that range collapse to
        /// '-' or '+'.
        /// </summary>
        public static char AsciiChar(int num)
        {
            if (num < 0)
                return '-';
            if (num > 71)
                return '+';

            if (num < 16)
                return HexChar[num];

            return (char) (num + 55); // 16 + 55 = 71 = 'G'
        }

        /// <summary>
        /// Treats the first four flags as bits 1, 2, 4 and 8, so (true, false, true, true) gives 13
        /// and the character 'D'. Flags after the fourth are ignored, and the index never exceeds
        /// 15.
        /// </summary>
        public static char GetHexChar(params bool[] bflags)
        {
            if (bflags == null || bflags.Length < 4)
                throw new System.ArgumentException("Analytics.Utils.GetHexChar requires 4 params!");
            var num = (bflags[0] ? 1 : 0) |
                (bflags[1] ? 2 : 0) |
                (bflags[2] ? 4 : 0) |
                (bflags[3] ? 8 : 0);

            return HexChar[num];
        }
    }
}
