/*
 * Adapts a delegate to ICommand, so a bound control runs it with its command parameter passed
 * through unchanged.
 */
using System;
using System.Windows.Input;

namespace Eonevpn.Core.Utils
{
    /// <summary>
    /// 커맨드 파라미터를 그대로 넘겨 실행하는 ICommand.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// Add and remove discard every handler, so this event never fires; with CanExecute always
        /// true, bound controls are never disabled by this command.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
