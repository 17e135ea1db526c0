/*
 * Wraps one event value, such as a LoginEvents member, in a signal for the view; the event is set
 * once in the constructor and is read-only afterwards.
 */
namespace Eonevpn.Core.UiActions
{
    /// <summary>
    /// 뷰모델이 화면에 보내는 신호.
    /// </summary>
    public class UiSignal<TEvent, TPayload>
    {
        public UiSignal(TEvent @event)
        {
            Event = @event;
        }

        public TEvent Event { get; }
    }

    public enum LoginEvents
    {
        IdEmpty,
        PasswordEmpty,
        LoginSucced,
        Unauthorized,
        Exception
    }

    public enum ServiceEvents
    {
    }
}
