// Stand-in for RhinoCommon, the API of the Rhino 3D host program, which is not served on NuGet:
// only the member that src/ calls, writing to the console instead of Rhino's command line.
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
