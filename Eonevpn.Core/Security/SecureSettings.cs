/*
 * Keeps one encrypted JSON copy of SecureStorage in the program folder, in a file named after
 * BrandName. Initialize must run first: until then FilePath is null, so Load returns defaults and
 * Update fails on the null Options. Load and Update share one lock, so each read-modify-write in
 * Update completes as a unit within the process. OnSettingsChanged fires outside the lock and
 * receives the object that was saved.
 */
using Eonevpn.Core.Utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eonevpn.Core.Security
{
    /// <summary>
    /// 설정을 ProtectedData로 암호화해 프로그램 폴더의 한 파일에 저장하고 읽는다.
    /// </summary>
    public static class SecureSettings
    {
        private static readonly object _lock = new object();

        public static SecureOptions Options { get; private set; }

        public static event Action<SecureStorage> OnSettingsChanged;

        internal static string FilePath { get; set; }

        public static void Initialize(SecureOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{options.BrandName}.dat");
        }

        public static SecureStorage Load()
        {
            lock (_lock)
            {
                // A missing, unreadable or undecryptable file yields a fresh object seeded with
                // the default connect and disconnect keys; nothing is written until Update runs.
                var storage = ReadFile() ?? new SecureStorage
                {
                    ConnectKey = Options?.DefaultConnectSelected,
                    DisconnectKey = Options?.DefaultDisConnectSelected
                };
                // JSON that sets MemberType to null is normalized to an empty string.
                storage.MemberType ??= string.Empty;
                return storage;
            }
        }

        public static void Update(Action<SecureStorage> update)
        {
            SecureStorage storage;
            lock (_lock)
            {
                // Load takes the same lock again; this is allowed because a C# lock is reentrant
                // on the same thread.
                storage = Load();
                update(storage);
                storage.MemberType ??= string.Empty;

                var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(storage));
                // Scope ties the encrypted file to the current user or to the machine, and the
                // same Entropy must be given on read or Unprotect fails.
                var cipher = ProtectedData.Protect(plain, Options.Entropy, Options.Scope);
                File.WriteAllBytes(FilePath, cipher);
            }

            OnSettingsChanged?.Invoke(storage);
        }

        private static SecureStorage ReadFile()
        {
            try
            {
                if (FilePath == null || !File.Exists(FilePath))
                {
                    return null;
                }

                var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Options.Entropy, Options.Scope);
                return JsonConvert.DeserializeObject<SecureStorage>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex)
            {
                // Any failure is logged and treated as if there were no file, so the next Update
                // replaces a corrupt file with defaults plus that change.
                LogManager.Instance.Log($"[SecureSettings] 설정 읽기 실패: {ex.Message}");
                return null;
            }
        }
    }
}
