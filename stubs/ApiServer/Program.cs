// 벤더의 회원/VPN API 서버를 대신하는 스텁 서버를 실행한다 (stand-in for the vendor's member/VPN API).
// 사용법: ApiServer.exe <port> [dataFile]   (dataFile 기본값: 실행 파일 옆의 data.json). Enter 또는 Ctrl+C로 멈춘다.
using System;
using System.IO;
using System.Threading;

namespace ApiServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: ApiServer.exe <port> [dataFile]");
                return 1;
            }
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            using (var server = new StubApiServer(dataFile, port))
            {
                server.Start();
                Console.WriteLine($"Stub API on {server.BaseUrl} (Enter or Ctrl+C stops)");
                // 입력이 없는(EOF) 실행이면 Ctrl+C나 종료 신호까지 계속 돈다
                new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                    {
                        stop.Set();
                    }
                }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
