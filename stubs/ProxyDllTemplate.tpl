// Stand-in for the host program's proxy template: the namespace and class are the ones
// Eurobord_V2021.InitializeMethods looks up, and each call prints the three filled-in values.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Print(string call)
        {
            Console.WriteLine(call + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void Draw() { Print("Draw"); }
        public void GetLogicalNames() { Print("GetLogicalNames"); }
        public void GetInputParameters() { Print("GetInputParameters"); }
        public void GetOutputParameters() { Print("GetOutputParameters"); }
    }
}
