/*
 * Receives start and stop commands from two sources: a named pipe served on a long-running task,
 * and a Command.txt file in CommandFolder watched by a FileSystemWatcher. Both sources go through
 * Handle, Parse and Raise. Commands that arrive while ReceiveCommand has no subscriber are queued,
 * and the first subscriber added gets them replayed on thread-pool tasks. _lock guards the
 * handler, the queue, the pipe and the watcher. Dispose cancels _cts once, which stops the pipe
 * loop and keeps any new watcher from being created. Start replaces the default "start" and "stop"
 * words that Parse matches.
 */
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eonevpn.Core.Services
{
    /// <summary>
    /// 외부에서 오는 명령(`start [subId] [protocol]`, `stop`)을 받는다.
    /// 이름 있는 파이프로 한 줄씩, 그리고 실행 인자가 남긴 Key/Command.txt 파일로.
    /// </summary>
    public class CommandPipeServer : IDisposable
    {
        private const string CommandFile = "Command.txt";

        private readonly object _lock = new object();
        /// <summary>
        /// File reads are serialized because the watcher can raise Created and Changed for the same
        /// write on different threads.
        /// </summary>
        private readonly object _fileLock = new object();
        // 구독자가 없을 때 받은 명령은 첫 구독자가 생길 때까지 보관한다.
        private readonly Queue<CommandModel> _pending = new Queue<CommandModel>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Backing delegate for the custom event accessors; it is read and changed only under
        /// _lock.
        /// </summary>
        private EventHandler<CommandModel> _receiveCommand;
        private NamedPipeServerStream _pipe;
        private FileSystemWatcher _watcher;
        private string _name = "";
        private string _appName = "";
        private string _startCommand = "start";
        private string _stopCommand = "stop";

        // 로그인 전에 남겨진 명령 파일의 폴더 (테스트에서 바꾼다)
        internal string CommandFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key");

        public event EventHandler<CommandModel> ReceiveCommand
        {
            add
            {
                // Held commands are copied out under the lock and raised outside it, each on its
                // own task, so handlers run without _lock held; because the tasks are separate,
                // the replayed commands can reach the handler in any order.
                CommandModel[] held;
                lock (_lock)
                {
                    _receiveCommand += value;
                    held = _pending.ToArray();
                    _pending.Clear();
                }
                foreach (var cmd in held)
                {
                    Task.Run(() => Raise(cmd));
                }
            }
            remove
            {
                lock (_lock)
                {
                    _receiveCommand -= value;
                }
            }
        }

        /// <summary>
        /// Returns at once; the pipe loop runs on its own long-running task until Dispose.
        /// </summary>
        public void Start(string pipeName, string name, string appName, string startCommand, string stopCommand)
        {
            _name = name;
            _appName = appName;
            _startCommand = startCommand;
            _stopCommand = stopCommand;

            Task.Factory.StartNew(() => Serve(pipeName), TaskCreationOptions.LongRunning);
        }

        public void TxtCommandReceive()
        {
            Directory.CreateDirectory(CommandFolder);
            // A file left before this call is handled now, and the watcher set up below catches
            // later writes.
            ReadCommandFile();

            lock (_lock)
            {
                // Once Dispose has run, no watcher is created, so a late call cannot leave one
                // running.
                if (_cts.IsCancellationRequested) { return; }
                _watcher = new FileSystemWatcher(CommandFolder, CommandFile);
                _watcher.Created += (s, e) => ReadCommandFile();
                _watcher.Changed += (s, e) => ReadCommandFile();
                _watcher.EnableRaisingEvents = true;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Second and later calls return here, so calling Dispose more than once is
                // harmless.
                if (_cts.IsCancellationRequested) { return; }
                _cts.Cancel();
                // The pipe is disposed under _lock, and Serve creates its pipe under the same lock
                // and checks the token first, so no new pipe is built after this point.
                _pipe?.Dispose();
                _pipe = null;
                _watcher?.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// 한 번에 한 클라이언트씩, 한 줄을 읽고 연결을 끊는다. Dispose 까지 되풀이한다.
        /// </summary>
        private void Serve(string pipeName)
        {
            Log($"명령 파이프 시작: {pipeName}");
            while (!_cts.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    lock (_lock)
                    {
                        if (_cts.IsCancellationRequested) { break; }
                        // One server instance, inbound only: a single client is served at a time,
                        // and creating another server on the same name fails while this one
                        // exists.
                        pipe = _pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    }
                    // 같은 인스턴스를 Disconnect 후 다시 기다린다. (Windows 에서는 토큰이, Mono 에서는 Dispose 가 대기를 끝낸다)
                    while (true)
                    {
                        // Wait() wraps a cancellation in AggregateException, which falls into the
                        // catch below; with _cts cancelled, the loop then exits.
                        pipe.WaitForConnectionAsync(_cts.Token).Wait();
                        // leaveOpen is true so the pipe stays open after the reader is disposed
                        // and can be disconnected and reused.
                        using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                        {
                            // Only the first line is read, and anything after it is dropped when
                            // the client is disconnected; a client that closes without writing
                            // gives null, which Handle logs as an unknown command.
                            Handle(reader.ReadLine(), "pipe");
                        }
                        pipe.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure discards this pipe instance; after a 500 ms pause, which Dispose
                    // cuts short, the outer loop creates a new one.
                    pipe?.Dispose();
                    if (_cts.IsCancellationRequested) { break; }
                    Log($"명령 파이프 오류: {ex.Message}");
                    _cts.Token.WaitHandle.WaitOne(500);
                }
            }
            Log($"명령 파이프 종료: {pipeName}");
        }

        /// <summary>
        /// Key/Command.txt 가 있으면 읽어서 처리하고 지운다. 아직 쓰는 중이면 잠깐 기다렸다 다시 읽는다.
        /// </summary>
        private void ReadCommandFile()
        {
            var path = Path.Combine(CommandFolder, CommandFile);
            string text = null;
            lock (_fileLock)
            {
                // Up to 10 IOExceptions are retried with a 50 ms sleep each, about half a second
                // in total; an IOException on the 11th attempt falls to the general catch and is
                // logged.
                for (int i = 0; text == null; i++)
                {
                    try
                    {
                        if (!File.Exists(path)) { return; }
                        // FileShare.None makes the open fail while another process still has the
                        // file open, which is how an unfinished write shows up.
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            text = reader.ReadToEnd();
                        }
                        // 빈 파일이면 아직 쓰기 전이다. 다 쓰고 나면 다시 알림이 온다.
                        if (string.IsNullOrWhiteSpace(text)) { return; }
                        // The file is deleted under the lock before the command is handled, so a
                        // duplicate Created or Changed notification for the same write finds no
                        // file and the command runs once.
                        File.Delete(path);
                    }
                    catch (IOException) when (i < 10)
                    {
                        text = null;
                        Thread.Sleep(50);
                    }
                    catch (Exception ex)
                    {
                        Log($"명령 파일 오류: {ex.Message}");
                        return;
                    }
                }
            }
            // Handling happens outside _fileLock; Parse splits the whole text on any whitespace,
            // so line breaks in the file count as separators.
            Handle(text, CommandFile);
        }

        private void Handle(string line, string source)
        {
            var cmd = Parse(line, _startCommand, _stopCommand);
            if (cmd == null)
            {
                Log($"알 수 없는 명령 무시 ({source}): {line}");
                return;
            }
            Log($"명령 수신 ({source}): {line}");
            Raise(cmd);
        }

        private void Raise(CommandModel cmd)
        {
            EventHandler<CommandModel> handler;
            lock (_lock)
            {
                // The handler is copied under the lock and invoked outside it; with no subscriber,
                // the command is queued for the first one instead.
                handler = _receiveCommand;
                if (handler == null)
                {
                    _pending.Enqueue(cmd);
                    return;
                }
            }
            // The handler runs on the caller's thread: the pipe task, a watcher thread or a replay
            // task.
            handler(this, cmd);
        }

        /// <summary>
        /// `start [subId] [protocol]` 또는 `stop`. 첫 단어가 두 명령어가 아니면 null.
        /// protocol 은 VPNProtocol 이름(대소문자 무관), 없거나 모르는 값이면 EMPTY.
        /// </summary>
        internal static CommandModel Parse(string line, string startCommand, string stopCommand)
        {
            // A null separator array splits on all whitespace: "start S1 ikev2" gives three words,
            // SubId "S1" and Protocol IKEV2. Command words are matched case-sensitively.
            var words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || (words[0] != startCommand && words[0] != stopCommand))
            {
                return null;
            }

            // An unknown protocol word such as "wireguard" matches no name and gives EMPTY; words
            // after the third are ignored.
            var protocol = words.Length > 2
                ? Enum.GetNames(typeof(VPNProtocol)).FirstOrDefault(n => n.Equals(words[2], StringComparison.OrdinalIgnoreCase))
                : null;

            // A bare "start" or "stop" gives a null SubId and the EMPTY protocol.
            return new CommandModel
            {
                Cmd = words[0],
                SubId = words.Length > 1 ? words[1] : null,
                Protocol = protocol != null ? (VPNProtocol)Enum.Parse(typeof(VPNProtocol), protocol) : VPNProtocol.EMPTY
            };
        }

        private void Log(string message)
        {
            LogManager.Instance.Log($"[{_appName}] {_name} {message}");
        }
    }
}
