// Stands in for UnityEngine.CoreModule: lets the IMGUI stand-in (which holds StubHost) drive the player loop.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UnityEngine.IMGUIModule")]
