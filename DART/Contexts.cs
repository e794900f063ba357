using Mono.Cecil;
using Mono.Cecil.Cil;

/// <summary>
/// The game-side references the Program.Helpers.cs lookup and emit helpers read, filled in Main from the
/// values it has already resolved.
/// </summary>
internal struct GameContext
{
    public AssemblyDefinition asm;             // Assembly-CSharp, being patched
    public AssemblyDefinition quantumCodeAsm;  // quantum.code, as resolved next to it
    public TypeDefinition cheatsManager;       // receives the SR2_* fields
    public MethodDefinition update;            // CheatsManager.Update, receives the hotkey locals
    public MethodReference debugLogRef;        // UnityEngine.Debug.Log(object)
    public FieldReference stellarManagerInstanceField;
    // CameraSystem is a field or a property: exactly one of these two is set.
    public FieldReference stellarManagerCameraSystemField;
    public MethodReference stellarManagerCameraSystemGetter;
}

/// <summary>The method body being emitted and its shared exit, for the guard helper.</summary>
internal struct BlockContext
{
    public ILProcessor ilP;
    public Instruction pbRet;
}
