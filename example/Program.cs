// Does the host program's part: loads the plug-in class by name and makes its four calls.
using System;

class Program
{
    static void Main()
    {
        Type type = Type.GetType("Subassembly.Eurobord_V2021, Eurobord_V2021", true);
        object subassembly = Activator.CreateInstance(type, true);
        foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            type.GetMethod(call).Invoke(subassembly, null);
    }
}
