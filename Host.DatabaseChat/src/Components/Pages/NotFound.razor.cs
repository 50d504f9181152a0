using Host.DatabaseChat.Components.Layout;
using Microsoft.AspNetCore.Components;

namespace Host.DatabaseChat.Components.Pages
{
    [Layout(typeof(MainLayout))]
    [Route("/not-found")]
    public partial class NotFound :ComponentBase
    {
    }
}
