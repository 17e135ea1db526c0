using Eonevpn.Core.Models;
using System;

namespace Eonevpn.Core.Services
{
    // SKELETON: issue 6 fills this in.
    public class CommandPipeServer : IDisposable
    {
        public event EventHandler<CommandModel> ReceiveCommand;
        public void Start(string pipeName, string name, string appName, string startCommand, string stopCommand) => throw new NotImplementedException();
        public void TxtCommandReceive() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
