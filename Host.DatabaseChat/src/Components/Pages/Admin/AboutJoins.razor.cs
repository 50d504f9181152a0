namespace Host.DatabaseChat.Components.Pages.Admin
{
    public partial class AboutJoins : Host.DatabaseChat.Components.classes.BaseClass
    {



    }
}
