// Stand-in for the framework's text templating (Verto.Vcp.TextTemplating): the domain module takes
// the provider but calls none of its members.
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.TextTemplating;

public interface ITemplateContentProvider
{
}

public class TemplateContentProvider : ITemplateContentProvider, ITransientDependency
{
}
