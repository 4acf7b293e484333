// Stand-in for the framework's event handler contract (Verto.Vcp.EventBus).
using System.Threading.Tasks;

namespace Verto.Vcp.EventBus;

public interface IEventHandler<in TEvent>
{
    Task HandleEventAsync(TEvent eventData);
}
