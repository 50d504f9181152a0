/*
 * Declares a public class that has no fields, properties or methods.
 */
using Microsoft.JSInterop;

namespace Host.DatabaseChat.Components.classes
{
    public class TrialManager
    {
    }
}
