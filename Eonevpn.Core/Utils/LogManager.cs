using System;
using System.IO;

namespace Eonevpn.Core.Utils
{
    /// <summary>
    /// 프로그램 폴더의 Logs 폴더에 날짜별 로그 파일로 한 줄씩 남긴다. 기록 실패는 무시한다.
    /// </summary>
    public sealed class LogManager
    {
        private static readonly Lazy<LogManager> _instance = new Lazy<LogManager>(() => new LogManager());
        private readonly object _lock = new object();

        public static LogManager Instance => _instance.Value;

        internal string LogDirectory { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        private LogManager()
        {
        }

        public void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    var path = Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // 로그 기록 실패는 프로그램 동작에 영향을 주지 않는다.
            }
        }
    }
}
