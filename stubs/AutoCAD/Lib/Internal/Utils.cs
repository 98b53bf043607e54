// Stand-in for the CAD host's internal utilities (Autodesk.AutoCAD.Internal.Utils): the text of the
// prompt the command line shows now (empty when no command waits for input).
namespace Autodesk.AutoCAD.Internal
{
    public static partial class Utils
    {
        public static string GetCommandPromptString() => StandIn.CadSession.Busy ? StandIn.CadSession.LastPrompt ?? "" : "";
    }
}
