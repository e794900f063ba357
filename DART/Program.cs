/*
 * Patches the game's Managed assemblies in place with Mono.Cecil to add practice-mode tools: a mod
 * toggle, level restart, savestate capture and restore, personal-best clearing, and a short
 * camera-snap window. Control runs in a fixed order: the optional --apply path exits at once;
 * otherwise the Managed folder is found, a running game stops the patch, and three DLLs are
 * repaired and backed up. Next Dart.Runtime.dll and the sidecar and asset files are copied in,
 * quantum.code.dll is patched and written, and only then is Assembly-CSharp.dll read and
 * rewritten. The injected IL shares state through public static SR2_* fields added to
 * CheatsManager plus the SR2_FastCam flag added to the quantum camera type. Each assembly is
 * patched at most once, keyed on the presence of those marker fields.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

partial class Program {
    /// <summary>
    /// Entry point with no return value: failures surface as uncaught exceptions, and the process
    /// ends with exit code 3 only when the game is running.
    /// </summary>
    static void Main(string[] args) {
        // Must run BEFORE CleanOldFiles and the normal apply logic.
        if (args.Length > 0 && string.Equals(args[0], "--apply", StringComparison.OrdinalIgnoreCase)) {
            // Environment.Exit ends the process with the code returned by Apply.Run, so none of
            // the patching below runs in --apply mode.
            Environment.Exit(DART.Apply.Run(args));
        }
        // Cleanup acts on the patcher's own folder, not the game folder, and happens before any
        // game file is touched.
        DART.Apply.CleanOldFiles(AppContext.BaseDirectory);

        // Every game path below is combined from this directory, so it must be the game's Managed
        // folder that holds Assembly-CSharp.dll.
        var gameDir = Find(args);
        Console.WriteLine($"[patcher] Game Managed/ = {gameDir}");

        var sc    = Path.Combine(gameDir, "Assembly-CSharp.dll");
        // Backups sit beside the original with ".bak" appended, for example
        // Assembly-CSharp.dll.bak.
        var scBak = sc + ".bak";

        // SpeedRunners 2 holds an exclusive lock on its Managed DLLs while
        // running. Fail loudly instead of a cryptic IOException mid-copy.
        try {
            // Setting SR2_ALLOW_RUNNING to exactly "1" skips the refusal; any other value, or an
            // unset variable, still stops the patch when a process by that name exists.
            if (Process.GetProcessesByName("SpeedRunners 2").Length > 0
                && Environment.GetEnvironmentVariable("SR2_ALLOW_RUNNING") != "1") {
                Console.Error.WriteLine();
                Console.Error.WriteLine("ERROR: SpeedRunners 2 is currently running.");
                Console.Error.WriteLine("Close the game and re-run the patcher.");
                Console.Error.WriteLine();
                // Exit code 3 lets a calling script tell this case apart from a normal finish.
                Environment.Exit(3);
            }
        }
        catch { /* best-effort check only */ }

        // Each of the three DLLs this run opens or overwrites goes through RepairIfCorrupt before
        // any backup is taken or any assembly is read.
        RepairIfCorrupt(sc);
        RepairIfCorrupt(Path.Combine(gameDir, "Dart.Runtime.dll"));
        RepairIfCorrupt(Path.Combine(gameDir, "quantum.code.dll"));

        // Back up Assembly-CSharp.dll
        EnsureBackup(sc, scBak, "CheatsManager", "SR2_ModEnabled", "Assembly-CSharp.dll");

        // Back up quantum.code.dll
        var quantumCode    = Path.Combine(gameDir, "quantum.code.dll");
        var quantumCodeBak = quantumCode + ".bak";
        // The type and field names passed here are the same marker pair the quantum.code step
        // tests further down to decide whether the file is already patched.
        EnsureBackup(quantumCode, quantumCodeBak, "Quantum.SpeedRunnersCameraManagerData", "SR2_FastCam", "quantum.code.dll");

        // One resolver serves every later lookup: quantum.code, Dart.Runtime, Cinemachine,
        // TextMeshPro, the Unity modules and the corlib. It is disposed in the finally block, so
        // resolved assemblies are used only inside this try.
        var quantumResolver = new DefaultAssemblyResolver();
        try {
            // Registering the Managed folder lets name-only lookups such as "Dart.Runtime" or
            // "Cinemachine" find the game's copies there.
            quantumResolver.AddSearchDirectory(gameDir);

            // Install Dart.Runtime.dll: prefer the copy next to the patcher exe,
            // else the newest build under the repo's Dart.Runtime/bin.
            var runtimeDir = AppContext.BaseDirectory;
            // A Dart.Runtime.dll next to the running exe wins over any repository build.
            var inExeRuntime = Path.Combine(runtimeDir, "Dart.Runtime.dll");
            string runtimeSrc;
            if (File.Exists(inExeRuntime))
            {
                runtimeSrc = inExeRuntime;
            }
            else
            {
                // Walks up from the exe folder one parent at a time until a folder holding
                // DART.sln is found; reaching the filesystem root leaves repoRoot null.
                var repoRoot = new DirectoryInfo(runtimeDir);
                while (repoRoot != null && !File.Exists(Path.Combine(repoRoot.FullName, "DART.sln"))) repoRoot = repoRoot.Parent;
                // With no solution file in any ancestor there is nowhere to look, so the run stops
                // before touching quantum.code.dll or Assembly-CSharp.dll.
                if (repoRoot == null)
                    throw new FileNotFoundException($"Dart.Runtime.dll not found next to the patcher exe and no DART.sln in any parent of {runtimeDir}");
                var sibBin = Path.Combine(repoRoot.FullName, "Dart.Runtime", "bin");
                // Searches every subfolder of Dart.Runtime/bin and takes the file with the latest
                // write time, so with a Debug and a Release build present the one built most
                // recently is installed.
                runtimeSrc = Directory.Exists(sibBin)
                    ? Directory.GetFiles(sibBin, "Dart.Runtime.dll", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    : null;
                // Covers both a missing bin folder and a bin folder with no Dart.Runtime.dll,
                // since either leaves runtimeSrc null.
                runtimeSrc = runtimeSrc ?? throw new FileNotFoundException($"Dart.Runtime.dll not found under {sibBin} — the runtime project should build automatically before the patcher.");
            }
            var runtimeLiveDst = Path.Combine(gameDir, "Dart.Runtime.dll");
            // The copy lands in Managed before any resolver lookup of "Dart.Runtime", so later
            // lookups read this fresh build rather than an older one.
            File.Copy(runtimeSrc, runtimeLiveDst, overwrite: true);
            Console.WriteLine($"[runtime] Copied {Path.GetFileName(runtimeSrc)} -> Managed/");

            // ReadWrite lets each Write() call save back over the file the assembly was read from.
            var parameters = new ReaderParameters {
                AssemblyResolver = quantumResolver,
                ReadWrite = true
            };

            // ── quantum.code: SR2_FastCam flag + InterpolateCameraToPosition bypass ──
            using (var quantumAsm = AssemblyDefinition.ReadAssembly(quantumCode, parameters)) {
                // First throws when the type is absent, so a game build without this camera data
                // type stops the run before anything is written to quantum.code.dll.
                var camDataType = quantumAsm.MainModule.GetTypes().First(t => t.FullName == "Quantum.SpeedRunnersCameraManagerData");
                // Presence of the field decides the whole quantum.code step: the camera bypass and
                // the reload redirect are both skipped, and the file is not rewritten.
                if (camDataType.Fields.Any(f => f.Name == "SR2_FastCam")) {
                    Console.WriteLine("[quantum.code] Already patched (SR2_FastCam present) — left as-is (idempotent).");
                } else {
                    // A public static bool starts false, so the bypass below does nothing until
                    // injected code sets the flag.
                    var fastCamField = new FieldDefinition("SR2_FastCam", FieldAttributes.Public | FieldAttributes.Static, quantumAsm.MainModule.TypeSystem.Boolean);
                    camDataType.Fields.Add(fastCamField);

                    // if (SR2_FastCam) return target;
                    var interpM   = camDataType.Methods.First(m => m.Name == "InterpolateCameraToPosition");
                    // Every InsertBefore targets the same original first instruction, so the four
                    // new instructions end up in the order written: load flag, branch, load
                    // argument, return.
                    var interpIL  = interpM.Body.GetILProcessor();
                    // Captured before inserting, so the branch target below stays the method's
                    // original first instruction and not the new prologue.
                    var interpFirst = interpM.Body.Instructions[0];
                    interpIL.InsertBefore(interpFirst, Instruction.Create(OpCodes.Ldsfld, fastCamField));
                    // When SR2_FastCam is false, execution jumps straight into the untouched
                    // original body.
                    interpIL.InsertBefore(interpFirst, Instruction.Create(OpCodes.Brfalse, interpFirst));
                    // When the flag is set, argument 1 is returned unchanged instead of the
                    // interpolated value.
                    interpIL.InsertBefore(interpFirst, Instruction.Create(OpCodes.Ldarg_1));
                    interpIL.InsertBefore(interpFirst, Instruction.Create(OpCodes.Ret));

                    // Failures here are caught so the camera bypass is still written even if the
                    // reload redirect cannot be built.
                    try {
                        // The runtime is resolved from Managed, where it was just copied; the
                        // method must be named ResetObstacles and take exactly one parameter.
                        var resetObstacles = quantumResolver.Resolve(new AssemblyNameReference("Dart.Runtime", null)).MainModule.GetTypes()
                            .First(t => t.FullName == "Dart.Runtime.DartBoxSim")
                            .Methods.First(m => m.Name == "ResetObstacles" && m.Parameters.Count == 1);
                        // The method lives in Dart.Runtime, so quantum.code needs an imported
                        // reference before its IL can call it.
                        var resetObstaclesRef = quantumAsm.MainModule.ImportReference(resetObstacles);
                        var executeM = quantumAsm.MainModule.GetTypes()
                            .First(t => t.FullName == "Quantum.CommandForceReloadStateMachine")
                            .Methods.First(m => m.Name == "Execute");
                        // Instructions, locals and exception handlers are cleared together, since
                        // leftover locals or handlers would point at removed instructions.
                        executeM.Body.Instructions.Clear();
                        executeM.Body.Variables.Clear();
                        executeM.Body.ExceptionHandlers.Clear();
                        var exIL = executeM.Body.GetILProcessor();
                        // The new body passes Execute's argument 1 to ResetObstacles and returns;
                        // nothing of the original Execute remains.
                        exIL.Append(Instruction.Create(OpCodes.Ldarg_1));
                        exIL.Append(Instruction.Create(OpCodes.Call, resetObstaclesRef));
                        exIL.Append(Instruction.Create(OpCodes.Ret));
                        Console.WriteLine("[quantum.code] Redirected CommandForceReloadStateMachine.Execute -> DartBoxSim.ResetObstacles.");
                    } catch (Exception hookEx) {
                        // Only the message is logged; the patch carries on without the redirect.
                        Console.WriteLine($"[quantum.code] box-restore hook FAILED (non-fatal): {hookEx.Message}");
                    }
                    // Saving happens inside the not-yet-patched branch only, so an already patched
                    // file is left byte-for-byte as it was.
                    quantumAsm.Write();
                    Console.WriteLine("[quantum.code] Added SR2_FastCam flag + InterpolateCameraToPosition bypass.");
                }
            }

            // Sidecar config files next to the patcher are copied into Managed/.
            foreach (var name in new[] { "bot-url.txt", "bot-url-test.txt", "installed-version.txt", "installed-version-test.txt", "installer-path.txt" }) {
                // Each name is looked for in the patcher's folder; absent files are skipped
                // without a message.
                var src = Path.Combine(AppContext.BaseDirectory, name);
                if (File.Exists(src)) {
                    try {
                        // An existing copy in Managed is replaced, so a newer URL or version file
                        // always wins.
                        File.Copy(src, Path.Combine(gameDir, name), overwrite: true);
                        Console.WriteLine($"[runtime] Copied {name} -> Managed/");
                    } catch (Exception ex) {
                        // A failed copy is logged and the loop goes on with the next file name.
                        Console.WriteLine($"[runtime] Failed to copy {name}: {ex.Message}");
                    }
                }
            }

            // Skin sprites + map thumbnails live in dart-assets/ next to the patcher.
            {
                // Only files directly inside dart-assets are copied; GetFiles without a search
                // option does not descend into subfolders.
                var repoDartAssets = Path.Combine(AppContext.BaseDirectory, "dart-assets");
                if (Directory.Exists(repoDartAssets)) {
                    var gameDartAssets = Path.Combine(gameDir, "dart-assets");
                    // These counters feed the summary line; a file whose copy throws is counted in
                    // neither.
                    int copied = 0, skipped = 0;
                    try {
                        // No-op when the folder already exists, so re-runs keep earlier assets in
                        // place.
                        Directory.CreateDirectory(gameDartAssets);
                        foreach (var src in Directory.GetFiles(repoDartAssets)) {
                            var dst = Path.Combine(gameDartAssets, Path.GetFileName(src));
                            try {
                                // Lengths are compared first so that files of different size are
                                // copied without reading both; equal-length files are then
                                // compared byte for byte. For example, two 4096-byte files
                                // differing in one byte are still copied.
                                if (File.Exists(dst) && new FileInfo(dst).Length == new FileInfo(src).Length &&
                                    System.MemoryExtensions.SequenceEqual<byte>((ReadOnlySpan<byte>)File.ReadAllBytes(dst), (ReadOnlySpan<byte>)File.ReadAllBytes(src))) {
                                    skipped++;
                                    continue;
                                }
                                // Overwrites the older game-side copy when contents differ.
                                File.Copy(src, dst, overwrite: true);
                                copied++;
                            } catch (Exception innerEx) {
                                // One failed file does not stop the others from being copied.
                                Console.WriteLine($"[runtime] Failed to copy dart-assets\\{Path.GetFileName(src)}: {innerEx.Message}");
                            }
                        }
                        // Example: three files, one changed and two identical, prints "1 copied, 2
                        // up to date".
                        Console.WriteLine($"[runtime] dart-assets -> Managed/dart-assets/ ({copied} copied, {skipped} up to date)");
                    } catch (Exception ex) {
                        // Reached when the folder cannot be created or listed; no file copying
                        // happens in that case.
                        Console.WriteLine($"[runtime] dart-assets copy failed: {ex.Message}");
                    }
                } else {
                    // Only a warning: the patch continues without assets.
                    Console.WriteLine("[runtime] WARNING: dart-assets folder missing next to the patcher - TorveVia skin / map thumbnails will be unavailable");
                }
            }

            // Read through the same resolver, so the game's Unity and Quantum references resolve
            // from Managed.
            using (var asm = AssemblyDefinition.ReadAssembly(sc, new ReaderParameters { AssemblyResolver = quantumResolver, ReadWrite = true })) {
                // This yields the freshly copied Dart.Runtime; its RuntimeBootstrap, DartKeyBinds
                // and DartStats members are imported below.
                var runtimeAsm = quantumResolver.Resolve(new AssemblyNameReference("Dart.Runtime", null));
                // Only the overload of Initialize with no parameters is taken, since Awake calls
                // it with nothing on the stack.
                var initRef = asm.MainModule.ImportReference(
                    runtimeAsm.MainModule.GetTypes().First(t => t.FullName == "Dart.Runtime.RuntimeBootstrap")
                        .Methods.First(m => m.Name == "Initialize" && m.Parameters.Count == 0));
                // quantum.code is resolved from disk after the step above, so SR2_FastCam is
                // present whether it was just written or was already there; First throws if it is
                // not.
                var quantumRefAsm = quantumResolver.Resolve(new AssemblyNameReference("quantum.code", null));
                var fastCamFieldRef = asm.MainModule.ImportReference(
                    quantumRefAsm.MainModule.GetTypes().First(t => t.FullName == "Quantum.SpeedRunnersCameraManagerData")
                        .Fields.First(f => f.Name == "SR2_FastCam"));

                // ── One-shot guard: don't patch the same file twice ──
                // Running the tool twice would otherwise stack duplicate SR2_* fields and IL.
                var cheatsManager = asm.MainModule.Types.First(t => t.Name == "CheatsManager");
                // SR2_ModEnabled is the first field the Field calls below add, so its presence
                // means this file already went through the full rewrite.
                if (cheatsManager.Fields.Any(f => f.Name == "SR2_ModEnabled"))
                {
                    Console.WriteLine("[patcher] Assembly-CSharp is already patched (SR2_ModEnabled present) —");
                    Console.WriteLine("          skipping re-injection to avoid stacking duplicate fields/IL.");
                    Console.WriteLine("          Dart.Runtime.dll + sidecar config were refreshed above.");
                    Console.WriteLine("\nDART is up to date (idempotent no-op patch).");
                    // The pause is skipped when SR2_NO_PAUSE is "1" or input is redirected, so
                    // scripted runs do not hang waiting for a key.
                    if (Environment.GetEnvironmentVariable("SR2_NO_PAUSE") != "1" && !Console.IsInputRedirected) {
                        Console.WriteLine("\nDone. Press any key to close.");
                        try { Console.ReadKey(true); } catch { }
                    }
                    // Returning leaves through the using and the finally, so the assembly is
                    // closed unwritten and the resolver is disposed.
                    return;
                }

                // Both methods must exist: Awake is rewritten and Update receives the hotkey
                // prologue.
                var awakeMethod = cheatsManager.Methods.First(m => m.Name == "Awake");
                var update = cheatsManager.Methods.First(m => m.Name == "Update");
                // Only asm is read by the call-site lookups below; the rest is filled once it is computed.
                var ctx = new GameContext { asm = asm };

                // The result is not kept; this call only requires that Must finds
                // Input.GetKeyDown(KeyCode) in the module.
                asm.MainModule.ImportReference(Must("Input.GetKeyDown(KeyCode)", mr => mr.Name == "GetKeyDown" && mr.DeclaringType.FullName == "UnityEngine.Input" && mr.Parameters.Count == 1 && mr.Parameters[0].ParameterType.Name == "KeyCode", ref ctx));
                // IsBindDown takes one argument, the bind index; the hotkey prologue pushes
                // indexes 0 to 4.
                var bindDownRef = asm.MainModule.ImportReference(
                    runtimeAsm.MainModule.GetTypes().First(t => t.FullName == "Dart.Runtime.DartKeyBinds")
                        .Methods.First(m => m.Name == "IsBindDown" && m.Parameters.Count == 1));
                // The stats count a savestate where it is actually captured or restored.
                var statsT = runtimeAsm.MainModule.GetTypes().First(t => t.FullName == "Dart.Runtime.DartStats");
                // Both stats methods are picked by name alone, so the first method with that name
                // is the one called.
                var onSaveStateRef = asm.MainModule.ImportReference(statsT.Methods.First(m => m.Name == "OnSaveState"));
                var onLoadStateRef = asm.MainModule.ImportReference(statsT.Methods.First(m => m.Name == "OnLoadState"));
                var debugLogRef = asm.MainModule.ImportReference(Must("Debug.Log(object)", mr => mr.Name == "Log" && mr.DeclaringType.FullName == "UnityEngine.Debug" && mr.Parameters.Count == 1 && mr.Parameters[0].ParameterType.FullName == "System.Object", ref ctx));
                // Time.time is read twice later: to open the camera-snap window and to close it in
                // LateUpdate.
                var getTimeRef = asm.MainModule.ImportReference(Must("Time.time", mr => mr.Name == "get_time" && mr.DeclaringType.FullName == "UnityEngine.Time", ref ctx));

                // Reference needed Unity methods
                asm.MainModule.ImportReference(Must("Object.op_Equality", mr => mr.Name == "op_Equality" && mr.DeclaringType.FullName == "UnityEngine.Object" && mr.Parameters.Count == 2, ref ctx));
                asm.MainModule.ImportReference(Must("Object.get_name",   mr => mr.Name == "get_name" && mr.DeclaringType.FullName == "UnityEngine.Object" && mr.Parameters.Count == 0, ref ctx));
                // Accepts get_transform from either Component or GameObject, whichever Must
                // matches.
                asm.MainModule.ImportReference(Must("Component.get_transform", mr => mr.Name == "get_transform" && (mr.DeclaringType.FullName == "UnityEngine.Component" || mr.DeclaringType.FullName == "UnityEngine.GameObject"), ref ctx));
                // Its return type supplies the Vector3 reference resolved a few lines below.
                var getPosRef  = asm.MainModule.ImportReference(Must("Transform.get_position", mr => mr.Name == "get_position" && mr.DeclaringType.FullName == "UnityEngine.Transform", ref ctx));
                asm.MainModule.ImportReference(Must("Transform.set_position", mr => mr.Name == "set_position" && mr.DeclaringType.FullName == "UnityEngine.Transform", ref ctx));

                // Vector3 struct: x,y,z public floats.
                var vector3Ref = getPosRef.ReturnType;
                // The Single test on the first parameter keeps the float overload of the Vector3
                // constructor.
                asm.MainModule.ImportReference(Must("Vector3..ctor(float,float,float)", mr => mr.Name == ".ctor" && mr.DeclaringType.FullName == "UnityEngine.Vector3" && mr.Parameters.Count == 3 && mr.Parameters[0].ParameterType.FullName == "System.Single", ref ctx));
                // Resolving to the definition is needed to list Vector3's fields by name.
                var vector3Def = vector3Ref.Resolve();
                asm.MainModule.ImportReference(vector3Def.Fields.First(f => f.Name == "x"));
                asm.MainModule.ImportReference(vector3Def.Fields.First(f => f.Name == "y"));
                asm.MainModule.ImportReference(vector3Def.Fields.First(f => f.Name == "z"));

                var gameManagerType = asm.MainModule.Types.First(t => t.Name == "GameManager");
                // Requires a static field named Instance; the restart and PB paths load
                // GameManager through it.
                var instanceField   = gameManagerType.Fields.First(f => f.Name == "Instance" && f.IsStatic);
                // Read through GameManager.Instance to reach RestartCurrentLevel.
                var sceneLoaderField = gameManagerType.Fields.First(f => f.Name == "SceneLoader");

                // SceneLoader.RestartCurrentLevel, used for level restarts
                var restartLevelM = asm.MainModule.Types.First(t => t.Name == "SceneLoader").Methods.First(m => m.Name == "RestartCurrentLevel");

                // StellarManager singleton state plus the game's own command channel:
                // StellarSimulationSystem.SendCommand.
                var stellarManagerType = asm.MainModule.Types.First(t => t.Name == "StellarManager");
                // Each injected path starts from this static instance to reach the simulation
                // system.
                var stellarManagerInstanceField = stellarManagerType.Fields.First(f => f.Name == "Instance" && f.IsStatic);
                var smSimSysField      = stellarManagerType.Fields.First(f => f.Name == "SimulationSystem");
                // CameraSystem may be a field or a property; exactly one of the two values below
                // ends up non-null.
                var stellarManagerCameraSystemField = stellarManagerType.Fields.FirstOrDefault(f => f.Name == "CameraSystem");
                // The property getter is imported only when no field exists; if neither exists,
                // First throws.
                var stellarManagerCameraSystemGetter = stellarManagerCameraSystemField == null
                    ? asm.MainModule.ImportReference(stellarManagerType.Properties.First(p => p.Name == "CameraSystem").GetMethod)
                    : null;
                // PredictedFrame yields the Quantum frame the hotkeys inspect, and SendCommand is
                // the channel the restore hotkey sends its commands through.
                var stellarSimSysType  = asm.MainModule.Types.First(t => t.Name == "StellarSimulationSystem");
                var predictedFrameGet  = asm.MainModule.ImportReference(stellarSimSysType.Properties.First(p => p.Name == "PredictedFrame").GetMethod);
                // Restricted to one parameter, matching the single command object each injected
                // call pushes.
                var sendCommandM       = asm.MainModule.ImportReference(stellarSimSysType.Methods.First(m => m.Name == "SendCommand" && m.Parameters.Count == 1));
                // Return value discarded: LINQ First throws when no field matches, so this line
                // only checks that the field exists.
                System.Linq.Enumerable.First(stellarSimSysType.Fields, f => f.Name == "EntityViewUpdater"); // must exist

                // CameraSystem: Camera + CinemachineBrain + StageCamera must exist.
                var stellarCamSysType = asm.MainModule.Types.First(t => t.Name == "StellarCameraSystem");
                // The three lookups below are existence checks only; First throws on the first
                // missing field.
                System.Linq.Enumerable.First(stellarCamSysType.Fields, f => f.Name == "Camera");
                System.Linq.Enumerable.First(stellarCamSysType.Fields, f => f.Name == "CinemachineBrain");
                System.Linq.Enumerable.First(stellarCamSysType.Fields, f => f.Name == "StageCamera");

                // CinemachineBrain / CinemachineBlendDefinition
                var cinemachineAsm  = asm.MainModule.AssemblyResolver.Resolve(
                    new AssemblyNameReference("Cinemachine", null)) ?? throw new Exception("Cinemachine.dll not found.");
                // The Cinemachine imports below are not used by the injected IL later in this
                // method.
                var cinBrainType    = cinemachineAsm.MainModule.GetTypes().First(t => t.FullName == "Cinemachine.CinemachineBrain");
                var cinBlendDefType = cinemachineAsm.MainModule.GetTypes().First(t => t.FullName == "Cinemachine.CinemachineBlendDefinition");
                asm.MainModule.ImportReference(cinBrainType.Fields.First(f => f.Name == "m_DefaultBlend"));
                asm.MainModule.ImportReference(cinBlendDefType.Fields.First(f => f.Name == "m_Style"));
                asm.MainModule.ImportReference(cinBlendDefType.Fields.First(f => f.Name == "m_Time"));
                var entityViewUpdaterType = asm.MainModule.Types.First(t => t.Name == "EntityViewUpdater");
                // game-side EntityView (Namespace != "Quantum")
                asm.MainModule.Types.First(t => t.Name == "EntityView" && t.Namespace != "Quantum");
                // Requires GetView with exactly one parameter on EntityViewUpdater.
                asm.MainModule.ImportReference(entityViewUpdaterType.Methods.First(m => m.Name == "GetView" && m.Parameters.Count == 1));

                // ── Quantum types (per-level positions & physics) ──
                var quantumCodeAsm = asm.MainModule.AssemblyResolver.Resolve(
                    new AssemblyNameReference("quantum.code", null)) ?? throw new Exception("quantum.code.dll not found alongside Assembly-CSharp.dll");
                // ctx is rebuilt with every value computed so far, so the helper calls from here
                // on receive these members through it.
                ctx = new GameContext {
                    asm = asm, quantumCodeAsm = quantumCodeAsm, cheatsManager = cheatsManager, update = update, debugLogRef = debugLogRef,
                    stellarManagerInstanceField = stellarManagerInstanceField, stellarManagerCameraSystemField = stellarManagerCameraSystemField,
                    stellarManagerCameraSystemGetter = stellarManagerCameraSystemGetter };
                // Each ResolveQuantum call looks a Quantum type up by full name; the results back
                // the locals, pointers and field references built below.
                var frameT              = ResolveQuantum("Quantum.Frame", ref ctx);
                var entityRefT          = ResolveQuantum("Quantum.EntityRef", ref ctx);
                var transform2DT        = ResolveQuantum("Quantum.Transform2D", ref ctx);
                var physicsBodyT        = ResolveQuantum("Quantum.PhysicsBody", ref ctx);
                var characterT          = ResolveQuantum("Quantum.SpeedRunnersCharacter", ref ctx);
                var gameEntityT         = ResolveQuantum("Quantum.GameEntity", ref ctx);
                var trainingGMMT        = ResolveQuantum("Quantum.TrainingGameModeManager", ref ctx);
                var trainingGMT         = ResolveQuantum("Quantum.TrainingGameMode", ref ctx);
                var quantumEntityUtilsT = ResolveQuantum("Quantum.EntityUtils", ref ctx);
                var componentSetT       = ResolveQuantum("Quantum.ComponentSet", ref ctx);

                // ── Types from PhotonDeterministic ──
                var physicsAsm = asm.MainModule.AssemblyResolver.Resolve(
                    new AssemblyNameReference("PhotonDeterministic", null));

                // The ?. turns an unresolved assembly into the same exception as a missing type.
                var fpT = physicsAsm?.MainModule.Types.FirstOrDefault(t => t.FullName == "Photon.Deterministic.FP")
                          ?? throw new Exception("Could not resolve Photon.Deterministic.FP.");

                var fpVectorT = physicsAsm?.MainModule.Types.FirstOrDefault(t => t.FullName == "Photon.Deterministic.FPVector2")
                                ?? throw new Exception("Could not resolve Photon.Deterministic.FPVector2.");

                // EntityRef, FP and FPVector2 become the types of the saved-state static fields.
                var entityRefImported = asm.MainModule.ImportReference(entityRefT);
                var fpImported        = asm.MainModule.ImportReference(fpT);
                var fpVectorImported  = asm.MainModule.ImportReference(fpVectorT);

                // Component pointers as returned by the Quantum lookups.
                var transform2DPtr  = new PointerType(asm.MainModule.ImportReference(transform2DT));
                var physicsBodyPtr  = new PointerType(asm.MainModule.ImportReference(physicsBodyT));
                var characterPtr    = new PointerType(asm.MainModule.ImportReference(characterT));
                var gameEntityPtr   = new PointerType(asm.MainModule.ImportReference(gameEntityT));
                var trainingGMMPtr  = new PointerType(asm.MainModule.ImportReference(trainingGMMT));

                // Read through a Transform2D pointer during capture to save the position.
                var posField      = asm.MainModule.ImportReference(transform2DT.Fields.First(f => f.Name == "Position"));
                var velocityField = asm.MainModule.ImportReference(physicsBodyT.Fields.First(f => f.Name == "Velocity"));
                // Boost and equipped item are both read from the character component during
                // capture.
                var boostField    = asm.MainModule.ImportReference(characterT.Fields.First(f => f.Name == "Boost"));
                var facingField   = asm.MainModule.ImportReference(gameEntityT.Fields.First(f => f.Name == "FacingDirection"));
                // LapTime is written through the training manager pointer on restore.
                var lapTimeField  = asm.MainModule.ImportReference(trainingGMMT.Fields.First(f => f.Name == "LapTime"));

                // RawValue is the field the restore path writes directly, bypassing FP arithmetic.
                var fpRawField    = asm.MainModule.ImportReference(fpT.Fields.First(f => f.Name == "RawValue"));

                // Quantum entity utility functions
                var tryGetTransformM = asm.MainModule.ImportReference(quantumEntityUtilsT.Methods.First(m => m.Name == "TryGetTransform"        && m.Parameters.Count == 3));
                // Both helpers take the frame, an EntityRef and an out pointer, matching the three
                // values pushed in the capture block.
                var tryGetGameEntityM = asm.MainModule.ImportReference(quantumEntityUtilsT.Methods.First(m => m.Name == "TryGetGameEntity"       && m.Parameters.Count == 3));

                // Takes the frame and an out training-manager pointer and returns false outside
                // practice mode; every practice-only hotkey tests this result.
                var tryFindM = asm.MainModule.ImportReference(trainingGMT.Methods.First(m => m.Name == "TryFindTrainingModeManager" && m.Parameters.Count == 2));

                // ── Frame.Filter<SR,PB>() + ComponentFilter<SR,PB>.NextUnsafe, taken from PlayerDebugStats.Update ──
                var pdsUpdate = asm.MainModule.Types.First(t => t.Name == "PlayerDebugStats").Methods.First(m => m.Name == "Update");

                // Both references are copied from existing IL rather than built by hand, so their
                // generic instantiation matches what the game already calls.
                MethodReference filterGenImported = null;
                MethodReference compFiltNextRef   = null;

                // Every instruction is scanned; if a pattern occurs more than once, the last match
                // is kept.
                foreach (var insn in pdsUpdate.Body.Instructions)
                {
                    // Matches the call to Filter with character and physics body as its two type
                    // arguments.
                    if (insn.Operand is GenericInstanceMethod gim
                        && gim.Name == "Filter"
                        && gim.GenericArguments.Count == 2
                        && gim.GenericArguments[0].Name == "SpeedRunnersCharacter"
                        && gim.GenericArguments[1].Name == "PhysicsBody")
                        filterGenImported = gim;                     // Frame.Filter<SpeedRunnersCharacter,PhysicsBody>()

                    // Matches NextUnsafe on ComponentFilter<SpeedRunnersCharacter,PhysicsBody>
                    // with three parameters: entity, character pointer and body pointer.
                    if (insn.Operand is MethodReference mr
                        && mr.Name == "NextUnsafe"
                        && mr.DeclaringType is GenericInstanceType git
                        && git.GenericArguments.Count == 2
                        && git.GenericArguments[0].Name == "SpeedRunnersCharacter"
                        && git.GenericArguments[1].Name == "PhysicsBody"
                        && mr.Parameters.Count == 3)
                        compFiltNextRef = mr;                        // ComponentFilter<SR,PB>.NextUnsafe
                }

                // Without both references the capture hotkey cannot be emitted, so the patch stops
                // before anything is added.
                if (filterGenImported == null || compFiltNextRef == null)
                    throw new Exception("Could not locate Frame.Filter<SR,PB>() / ComponentFilter.NextUnsafe in PlayerDebugStats.");

                // The generic filter type becomes the type of the filter local, which NextUnsafe
                // is later called on by address.
                var cfTypeRef = compFiltNextRef.DeclaringType;

                // ── CommandApplyPosition: respawn to saved pos/vel/facing at the saved EntityRef ──
                var caPos_T = QuantumCodeType("Quantum.CommandApplyPosition", ref ctx);
                // Each command is built like an object initializer: parameterless constructor,
                // then public fields set on a duplicated reference.
                var caPosCtor0        = asm.MainModule.ImportReference(caPos_T.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                var caPosEntityRefFld = asm.MainModule.ImportReference(caPos_T.Fields.First(f => f.Name == "EntityRef"));
                // Position, velocity and facing direction are copied from the saved statics into
                // this command.
                var caPosPosFld       = asm.MainModule.ImportReference(caPos_T.Fields.First(f => f.Name == "Position"));
                var caPosVelFld       = asm.MainModule.ImportReference(caPos_T.Fields.First(f => f.Name == "Velocity"));
                var caPosDirFld       = asm.MainModule.ImportReference(caPos_T.Fields.First(f => f.Name == "Direction"));

                var caBoost_T = QuantumCodeType("Quantum.CommandClearSpeedBoost", ref ctx);
                // This command carries only the entity; it runs before the saved boost is added
                // back.
                var caBoostCtor0      = asm.MainModule.ImportReference(caBoost_T.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                var caBoostEntityRefFld = asm.MainModule.ImportReference(caBoost_T.Fields.First(f => f.Name == "EntityRef"));

                // ── CommandAddSpeedBoost: put the saved boost back ──
                var caAdd_T = QuantumCodeType("Quantum.CommandAddSpeedBoost", ref ctx);
                var caAddCtor0        = asm.MainModule.ImportReference(caAdd_T.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                var caAddEntityRefFld = asm.MainModule.ImportReference(caAdd_T.Fields.First(f => f.Name == "EntityRef"));
                // Amount receives SR2_SavedBoost on restore.
                var caAddAmountFld    = asm.MainModule.ImportReference(caAdd_T.Fields.First(f => f.Name == "Amount"));

                var caCam_T = QuantumCodeType("Quantum.CommandUpdateCameraPosition", ref ctx);
                var caCamCtor0        = asm.MainModule.ImportReference(caCam_T.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                // Sent with only the entity set.
                var caCamEntityRefFld = asm.MainModule.ImportReference(caCam_T.Fields.First(f => f.Name == "EntityRef"));

                var caEquip_T = QuantumCodeType("Quantum.CommandEquipItem", ref ctx);
                var caEquipCtor0        = asm.MainModule.ImportReference(caEquip_T.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                var caEquipEntityRefFld = asm.MainModule.ImportReference(caEquip_T.Fields.First(f => f.Name == "EntityRef"));
                // ItemHash receives the saved equipped item ID, so restore re-equips what was held
                // at capture.
                var caEquipItemHashFld  = asm.MainModule.ImportReference(caEquip_T.Fields.First(f => f.Name == "ItemHash"));

                // ── Item the character currently has equipped ──
                var inventoryItemIdField = asm.MainModule.ImportReference(characterT.Fields.First(f => f.Name == "EquipedItemID"));

                // ── SaveManager / SaveData path for the "clear PB" action ──
                var smGetter        = gameManagerType.Fields.First(f => f.Name == "SaveManager");
                // The PB reset reads Data from this type and calls its Save method.
                var saveManagerType = asm.MainModule.Types.First(t => t.Name == "SaveManager");
                var saveManagerData = saveManagerType.Fields.First(f => f.Name == "Data");
                // Save with no parameters is called only when a record was actually changed.
                var saveManagerSaveM = asm.MainModule.ImportReference(saveManagerType.Methods.First(m => m.Name == "Save" && m.Parameters.Count == 0));

                var saveDataType             = asm.MainModule.Types.First(t => t.Name == "SaveData");
                // Its field type must be a generic instance; the cast below throws otherwise.
                var saveDataBestStageLapTimes = asm.MainModule.ImportReference(saveDataType.Fields.First(f => f.Name == "BestStageLapTimes"));

                // DataSystem, MatchData and its StageID and StageLayout fields give the current
                // stage and layout to match against saved records.
                var dataSystemField   = stellarManagerType.Fields.First(f => f.Name == "DataSystem");
                var dataSystemType    = asm.MainModule.Types.First(t => t.Name == "StellarDataSystem");
                var dataSystemMatch   = asm.MainModule.ImportReference(dataSystemType.Fields.First(f => f.Name == "MatchData"));
                var matchDataType     = asm.MainModule.Types.First(t => t.Name == "MatchData");
                var matchDataStageId  = asm.MainModule.ImportReference(matchDataType.Fields.First(f => f.Name == "StageID"));
                // StageLayout is stored in a string local and compared with String.op_Equality.
                var matchDataLayoutId = asm.MainModule.ImportReference(matchDataType.Fields.First(f => f.Name == "StageLayout"));

                // HashString.Hash is the int field used for comparison.
                var hashStringHashFld  = asm.MainModule.ImportReference(ResolveQuantum("Quantum.HashString", ref ctx).Fields.First(f => f.Name == "Hash"));

                // The three fields below identify a record by stage hash and layout and hold its
                // best time.
                var bestLevelLapTimeType     = asm.MainModule.Types.First(t => t.Name == "BestLevelLapTime");
                var blltStageId              = asm.MainModule.ImportReference(bestLevelLapTimeType.Fields.First(f => f.Name == "StageID"));
                var blltLayoutId             = asm.MainModule.ImportReference(bestLevelLapTimeType.Fields.First(f => f.Name == "LayoutID"));
                var blltBestTime             = asm.MainModule.ImportReference(bestLevelLapTimeType.Fields.First(f => f.Name == "BestTime"));

                // ── List<BestLevelLapTime> methods via the field's generic instance ──
                var blltListGI = (GenericInstanceType)saveDataBestStageLapTimes.FieldType;
                // Member references on a generic instance must use the open type's parameter T in
                // their signatures, so get_Item and set_Item are typed with T rather than
                // BestLevelLapTime.
                var listElemParam = blltListGI.ElementType.Resolve().GenericParameters[0];   // List`1's T
                // HasThis marks these as instance methods; List members are built by hand because
                // they live in the corlib, not in the game module.
                var blltListCountR = new MethodReference("get_Count", asm.MainModule.TypeSystem.Int32, blltListGI)
                    { HasThis = true };
                var blltListItemR = new MethodReference("get_Item", listElemParam, blltListGI)
                    { HasThis = true };
                // get_Item takes the int index.
                blltListItemR.Parameters.Add(new ParameterDefinition(asm.MainModule.TypeSystem.Int32));
                var blltListSetR = new MethodReference("set_Item", asm.MainModule.TypeSystem.Void, blltListGI)
                    { HasThis = true };
                // set_Item takes the index then the T value, in that order.
                blltListSetR.Parameters.Add(new ParameterDefinition(asm.MainModule.TypeSystem.Int32));
                blltListSetR.Parameters.Add(new ParameterDefinition(listElemParam));

                // ── HUD chrono: bestTime field + UpdateBestTimeText made public ──
                var hudChronoT       = asm.MainModule.Types.First(t => t.Name == "TrainingMatchHUDChronometer");
                // Used for typeof via ldtoken, for the isinst check and as the HUD local's type.
                var hudChronoT1      = asm.MainModule.ImportReference(hudChronoT);
                var bestTimeField    = hudChronoT.Fields.First(f => f.Name == "bestTime");
                var updateBestText   = hudChronoT.Methods.First(m => m.Name == "UpdateBestTimeText" && m.Parameters.Count == 0);
                var currTimeTextField = hudChronoT.Fields.First(f => f.Name == "CurrentTimeText");
                // CheatsManager's injected code writes bestTime and calls UpdateBestTimeText,
                // which the runtime's access checks reject while they are private.
                bestTimeField.IsPrivate     = false; bestTimeField.IsAssembly    = false; bestTimeField.IsPublic    = true;
                updateBestText.IsPrivate    = false; updateBestText.IsAssembly   = false; updateBestText.IsPublic   = true;

                // TMP_Text.set_text from TMPro + UnityEngine.Object.FindObjectOfType(Type)
                var tmproA = asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference("Unity.TextMeshPro", null))
                    ?? throw new Exception("Unity.TextMeshPro.dll not found.");
                var tmpTextType      = tmproA.MainModule.GetTypes().First(t => t.FullName == "TMPro.TMP_Text");
                // The overload with a single string parameter sets the HUD label text.
                var tmpTextSetText   = asm.MainModule.ImportReference(tmpTextType.Methods.First(m => m.Name == "set_text" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "System.String"));
                var coreMod          = asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference("UnityEngine.CoreModule", null))
                    ?? throw new Exception("UnityEngine.CoreModule.dll not found.");
                var objSt            = coreMod.MainModule.GetTypes().First(t => t.FullName == "UnityEngine.Object");
                // The non-generic overload taking a System.Type is chosen because the injected
                // code passes a Type from GetTypeFromHandle.
                var findObjectOfTypeRef = asm.MainModule.ImportReference(objSt.Methods.First(m => m.Name == "FindObjectOfType" && !m.HasGenericParameters && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "System.Type"));

                // System.Type.GetTypeFromHandle from whichever corlib the game references.
                AssemblyDefinition corlibMod = null;
                // Tried in order; a resolution failure counts as not found, and the first assembly
                // that itself defines System.Type wins.
                foreach (var corlibName in new[] { "mscorlib", "netstandard", "System.Runtime", "System.Private.CoreLib" }) {
                    try {
                        corlibMod = asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference(corlibName, null));
                    } catch {
                        corlibMod = null;
                    }
                    // GetTypes lists only defined types, so a facade that merely forwards
                    // System.Type is passed over.
                    if (corlibMod != null && corlibMod.MainModule.GetTypes().Any(t => t.FullName == "System.Type")) break;
                    // Reset so a resolved assembly without System.Type is not mistaken for success
                    // after the last candidate.
                    corlibMod = null;
                }
                if (corlibMod == null)
                    throw new Exception("Could not resolve a corlib containing System.Type.");
                var systemTypeDef = corlibMod.MainModule.GetTypes().First(t => t.FullName == "System.Type");
                // Turns the ldtoken handle into a Type for FindObjectOfType.
                var getTypeFromHandleRef = asm.MainModule.ImportReference(systemTypeDef.Methods.First(m => m.Name == "GetTypeFromHandle" && m.Parameters.Count == 1));

                // Used in the PB loop to compare each record's layout string with the current one.
                var stringEqRef = asm.MainModule.ImportReference(Must("String.op_Equality", mr => mr.Name == "op_Equality" && mr.DeclaringType.FullName == "System.String" && mr.Parameters.Count == 2, ref ctx));
                // The Screen and Rect imports below are not stored.
                asm.MainModule.ImportReference(Must("Screen.width", mr => mr.Name == "get_width" && mr.DeclaringType.FullName == "UnityEngine.Screen", ref ctx));
                asm.MainModule.ImportReference(Must("Screen.height", mr => mr.Name == "get_height" && mr.DeclaringType.FullName == "UnityEngine.Screen", ref ctx));
                asm.MainModule.ImportReference(Must("Rect..ctor(float,float,float,float)", mr => mr.Name == ".ctor" && mr.DeclaringType.FullName == "UnityEngine.Rect" && mr.Parameters.Count == 4 && mr.Parameters[0].ParameterType.FullName == "System.Single", ref ctx));

                // ── GUI classes: GUIStyle, GUIStyleState, GUI, Color ──
                var gameUi    = asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference("UnityEngine.IMGUIModule", null));
                // The GUI types below must come from IMGUIModule.
                if (gameUi == null)
                    throw new Exception("UnityEngine.IMGUIModule.dll not found.");
                // Color is looked up in CoreModule, the second assembly these GUI imports draw
                // from.
                var coreModule2 = asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference("UnityEngine.CoreModule", null))
                    ?? throw new Exception("UnityEngine.CoreModule.dll not found.");
                var guiStyle2 = gameUi.MainModule.GetTypes().First(t => t.FullName == "UnityEngine.GUIStyle");
                var guiState2 = gameUi.MainModule.GetTypes().First(t => t.FullName == "UnityEngine.GUIStyleState");
                var guiGui2   = gameUi.MainModule.GetTypes().First(t => t.FullName == "UnityEngine.GUI");
                var color2    = coreModule2.MainModule.GetTypes().First(t => t.FullName == "UnityEngine.Color");

                // These GUI imports are not stored in any variable.
                asm.MainModule.ImportReference(guiStyle2.Methods.First(m => m.IsConstructor && m.Parameters.Count == 0));
                asm.MainModule.ImportReference(guiStyle2);
                asm.MainModule.ImportReference(guiState2);
                asm.MainModule.ImportReference(guiStyle2.Methods.First(m => m.Name == "get_normal" && m.Parameters.Count == 0));
                asm.MainModule.ImportReference(guiState2.Methods.First(m => m.Name == "set_textColor" && m.Parameters.Count == 1));
                asm.MainModule.ImportReference(guiStyle2.Methods.First(m => m.Name == "set_fontSize" && m.Parameters.Count == 1));
                asm.MainModule.ImportReference(guiStyle2.Methods.First(m => m.Name == "set_alignment" && m.Parameters.Count == 1));
                // Selects the Label overload whose second parameter is a string.
                asm.MainModule.ImportReference(guiGui2.Methods.First(m => m.Name == "Label" && m.Parameters.Count == 3 && m.Parameters[1].ParameterType.FullName == "System.String"));
                asm.MainModule.ImportReference(color2.Methods.First(m => m.IsConstructor && m.Parameters.Count == 4));

                // ── RenderPipelineManager.beginCameraRendering, taken from UIRenderCamera OnEnable/OnDisable ──
                var uiCameraType = asm.MainModule.Types.First(t => t.Name == "UIRenderCamera");
                // OnEnable and OnDisable of UIRenderCamera supply the event accessors and delegate
                // type the new hook reuses.
                var subscribeM = uiCameraType.Methods.First(m => m.Name == "OnEnable");
                var unsubscribeM = uiCameraType.Methods.First(m => m.Name == "OnDisable");

                // All five must be found; the check after both scans throws otherwise.
                MethodReference addMethod    = null;
                MethodReference removeMethod = null;
                MethodReference actorCtor    = null;
                TypeReference   contextArg   = null;
                TypeReference   cameraArg    = null;

                // The last add_beginCameraRendering call and the last Action<,> constructor seen
                // are kept.
                foreach (var instructionObj in subscribeM.Body.Instructions)
                {
                    var operand = instructionObj.Operand as MethodReference;
                    if (operand == null) continue;

                    if (operand.Name == "add_beginCameraRendering") addMethod = operand;
                    if (operand.Name == ".ctor") {
                        var actorType = operand.DeclaringType as GenericInstanceType;
                        // The two generic arguments of Action<,> become the parameter types of
                        // SR2_BeginRender, so its signature matches the delegate.
                        if (actorType != null && actorType.ElementType.FullName == "System.Action`2") {
                            actorCtor = operand;
                            contextArg = actorType.GenericArguments[0];
                            cameraArg  = actorType.GenericArguments[1];
                        }
                    }
                }

                // Only the remove accessor is taken from OnDisable; the delegate constructor found
                // in OnEnable serves both.
                foreach (var instructionObj in unsubscribeM.Body.Instructions)
                {
                    var operand = instructionObj.Operand as MethodReference;
                    if (operand == null) continue;
                    if (operand.Name == "remove_beginCameraRendering") removeMethod = operand;
                }

                // Any missing piece would make the OnEnable/OnDisable rewrite emit invalid IL, so
                // the patch stops here.
                if (addMethod == null || removeMethod == null || actorCtor == null || contextArg == null || cameraArg == null)
                    throw new Exception("Couldn't resolve RenderPipelineManager.beginCameraRendering / Action<,> from UIRenderCamera.");

                // ── Direct CheatsManager static field additions ──
                var modEnField        = Field("SR2_ModEnabled", asm.MainModule.TypeSystem.Boolean, ref ctx);
                // Each Field result is the static field the injected IL reads and writes; together
                // these fields are the state shared by Update, LateUpdate, SR2_ResetCurrentPB and
                // the HUD chronometer.
                var hasSavedField     = Field("SR2_HasSavedState", asm.MainModule.TypeSystem.Boolean, ref ctx);
                // Saved entity, position, velocity, boost, direction and item are filled together
                // by the capture hotkey and read back by restore.
                var savedEntityField  = Field("SR2_SavedEntity", entityRefImported, ref ctx);
                var savedPosField     = Field("SR2_SavedPosition", fpVectorImported, ref ctx);
                var savedVelFieldDef  = Field("SR2_SavedVelocity", fpVectorImported, ref ctx);
                var savedBoostField   = Field("SR2_SavedBoost", fpImported, ref ctx);
                var savedDirField     = Field("SR2_SavedDirection", asm.MainModule.TypeSystem.Int32, ref ctx);
                // Set on restore; it makes OnLapFinished swallow one lap and OnUpdate freeze the
                // timer text.
                var runInvalidatedField = Field("SR2_RunInvalidated", asm.MainModule.TypeSystem.Boolean, ref ctx);
                var runInvalidatedBySlowMoField = Field("SR2_RunInvalidatedBySlowMo", asm.MainModule.TypeSystem.Boolean, ref ctx);
                var savedItemHashField = Field("SR2_SavedItemHash", asm.MainModule.TypeSystem.Int32, ref ctx);
                // The result is not kept; nothing below reads SR2_DbgCounter.
                Field("SR2_DbgCounter", asm.MainModule.TypeSystem.Int32, ref ctx);
                // Holds the Time.time at which LateUpdate clears SR2_FastCam.
                var camSnapUntilField = Field("SR2_CamSnapUntil", asm.MainModule.TypeSystem.Single, ref ctx);
                Console.WriteLine("[CheatsManager] Added SR2_* static fields.");

                // ── Awake: SR2_ModEnabled = true; RuntimeBootstrap.Initialize(); ──
                awakeMethod.Body.Instructions.Clear();
                // The original Awake body is discarded entirely, so none of its code runs after
                // patching.
                awakeMethod.Body.Variables.Clear();
                awakeMethod.Body.ExceptionHandlers.Clear();
                var ami = awakeMethod.Body.GetILProcessor();
                ami.Emit(OpCodes.Ldc_I4_1);                 // true
                ami.Emit(OpCodes.Stsfld, modEnField);       // SR2_ModEnabled = true — start ENABLED so hotkeys work right away
                // Called with no arguments, matching the zero-parameter overload imported above.
                ami.Emit(OpCodes.Call, initRef);            // DART.Runtime.RuntimeBootstrap.Initialize()
                ami.Emit(OpCodes.Ret);
                Console.WriteLine("[Awake] Replaced body: SR2_ModEnabled = true; RuntimeBootstrap.Initialize(); return.");

                // The componentSet local is loaded without ever being stored, so zero-initialised
                // locals are needed for it to be a default value.
                update.Body.InitLocals = true;
                // Var receives ctx, whose update field is this Update method, so these locals
                // belong to Update's body.
                var frameV          = Var(asm.MainModule.ImportReference(frameT), ref ctx);
                var trainingGMMV    = Var(trainingGMMPtr, ref ctx);
                var filterV         = Var(cfTypeRef, ref ctx);
                var entityV         = Var(entityRefImported, ref ctx);
                var characterV      = Var(characterPtr, ref ctx);
                var physicsBodyV    = Var(physicsBodyPtr, ref ctx);
                var transform2DV    = Var(transform2DPtr, ref ctx);
                var gameEntityV     = Var(gameEntityPtr, ref ctx);
                // Passed twice as the two component-set arguments of Filter, both left at their
                // default value.
                var componentSetV   = Var(asm.MainModule.ImportReference(componentSetT), ref ctx);

                // SR2_ResetCurrentPB — clears the PB for the current stage/layout.
                // Declared early so the '1' hotkey in Update can call it.
                var resetCurrentPbM = new MethodDefinition("SR2_ResetCurrentPB",
                    MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig,
                    asm.MainModule.TypeSystem.Void);
                // Added with no body yet so the hotkey list can emit a call to it; the body is
                // built after the prologue is inserted.
                cheatsManager.Methods.Add(resetCurrentPbM);

                // Build the hotkey prologue of Update().
                var updateIL = update.Body.GetILProcessor();
                // Captured before any insertion: inserting each new instruction before it keeps
                // the list's order and puts the whole prologue ahead of the original Update code.
                var origFirst = update.Body.Instructions[0];
                // Branch target after the toggle block on bind 0: the flag is flipped by comparing
                // it with 0, so true becomes false and false becomes true.
                var afterToggle  = Instruction.Create(OpCodes.Nop);
                // Reached only when SR2_ModEnabled is true; otherwise Update returns before the
                // remaining hotkeys and before the original body.
                var modOn        = Instruction.Create(OpCodes.Nop);
                // End of the bind 1 block, which restarts only when TryFindTrainingModeManager
                // succeeds, clearing both run-invalidated flags first.
                var afterRestart = Instruction.Create(OpCodes.Nop);
                // End of capture on bind 2: it needs practice mode, a first character from the
                // filter and its Transform2D; any failure skips the whole capture with nothing
                // saved.
                var afterCapture = Instruction.Create(OpCodes.Nop);
                // Facing is optional: without a GameEntity the jump lands here and
                // SR2_SavedDirection keeps its previous value.
                var afterFacing  = Instruction.Create(OpCodes.Nop);
                // End of restore on bind 3, which needs SR2_HasSavedState and practice mode, then
                // sends five commands in order: apply position, clear boost, add saved boost,
                // update camera, equip saved item.
                var afterRestore = Instruction.Create(OpCodes.Nop);
                // End of the bind 4 block: SR2_ResetCurrentPB is called unconditionally, and the
                // level restart that follows runs only in practice mode.
                var afterResetPb = Instruction.Create(OpCodes.Nop);

                // Restore also writes the lap time's raw value directly, marks the run invalidated
                // (not by slow motion) and opens the camera window. Example: pressed when
                // Time.time is 10.0, SR2_CamSnapUntil becomes 10.1 and SR2_FastCam is set, so the
                // quantum.code bypass skips camera interpolation until LateUpdate clears it.
                // Capture stores the entity last before setting SR2_HasSavedState, and the stats
                // hooks run after the saved fields are filled.
                var hotkeyIL = new List<Instruction> {
                    // Insert: toggle the mod
                    Instruction.Create(OpCodes.Ldc_I4, 0), Instruction.Create(OpCodes.Call, bindDownRef), Instruction.Create(OpCodes.Brfalse, afterToggle),
                    Instruction.Create(OpCodes.Ldsfld, modEnField), Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Ceq), Instruction.Create(OpCodes.Stsfld, modEnField),
                    Instruction.Create(OpCodes.Ldstr, "[DART] Insert -> mod toggled"), Instruction.Create(OpCodes.Call, debugLogRef),
                    afterToggle,
                    // mod gate: leave Update early while disabled
                    Instruction.Create(OpCodes.Ldsfld, modEnField), Instruction.Create(OpCodes.Brtrue, modOn), Instruction.Create(OpCodes.Ret),
                    modOn,
                    // 4: restart current level (practice only)
                    Instruction.Create(OpCodes.Ldc_I4, 1), Instruction.Create(OpCodes.Call, bindDownRef), Instruction.Create(OpCodes.Brfalse, afterRestart),
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Callvirt, predictedFrameGet),
                    Instruction.Create(OpCodes.Stloc, frameV), Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloca, trainingGMMV), Instruction.Create(OpCodes.Call, tryFindM),
                    Instruction.Create(OpCodes.Brfalse, afterRestart),
                    Instruction.Create(OpCodes.Ldstr, "[DART] 4 -> restart current level (practice)"), Instruction.Create(OpCodes.Call, debugLogRef),
                    Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Stsfld, runInvalidatedField),
                    Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Stsfld, runInvalidatedBySlowMoField),
                    Instruction.Create(OpCodes.Ldsfld, instanceField), Instruction.Create(OpCodes.Ldfld, sceneLoaderField), Instruction.Create(OpCodes.Callvirt, restartLevelM),
                    afterRestart,
                    // Q: capture savestate of the first character
                    Instruction.Create(OpCodes.Ldc_I4, 2), Instruction.Create(OpCodes.Call, bindDownRef), Instruction.Create(OpCodes.Brfalse, afterCapture),
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Callvirt, predictedFrameGet),
                    Instruction.Create(OpCodes.Stloc, frameV), Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloca, trainingGMMV), Instruction.Create(OpCodes.Call, tryFindM),
                    Instruction.Create(OpCodes.Brfalse, afterCapture),
                    Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloc, componentSetV), Instruction.Create(OpCodes.Ldloc, componentSetV),
                    Instruction.Create(OpCodes.Callvirt, filterGenImported), Instruction.Create(OpCodes.Stloc, filterV),
                    Instruction.Create(OpCodes.Ldloca, filterV), Instruction.Create(OpCodes.Ldloca, entityV), Instruction.Create(OpCodes.Ldloca, characterV), Instruction.Create(OpCodes.Ldloca, physicsBodyV),
                    Instruction.Create(OpCodes.Call, compFiltNextRef), Instruction.Create(OpCodes.Brfalse, afterCapture),
                    Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloc, entityV), Instruction.Create(OpCodes.Ldloca, transform2DV),
                    Instruction.Create(OpCodes.Call, tryGetTransformM), Instruction.Create(OpCodes.Brfalse, afterCapture),
                    Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloc, entityV), Instruction.Create(OpCodes.Ldloca, gameEntityV),
                    Instruction.Create(OpCodes.Call, tryGetGameEntityM), Instruction.Create(OpCodes.Brfalse, afterFacing),
                    Instruction.Create(OpCodes.Ldloc, gameEntityV), Instruction.Create(OpCodes.Ldfld, facingField), Instruction.Create(OpCodes.Stsfld, savedDirField),
                    afterFacing,
                    Instruction.Create(OpCodes.Ldloc, transform2DV), Instruction.Create(OpCodes.Ldfld, posField), Instruction.Create(OpCodes.Stsfld, savedPosField),
                    Instruction.Create(OpCodes.Ldloc, physicsBodyV), Instruction.Create(OpCodes.Ldfld, velocityField), Instruction.Create(OpCodes.Stsfld, savedVelFieldDef),
                    Instruction.Create(OpCodes.Ldloc, characterV), Instruction.Create(OpCodes.Ldfld, boostField), Instruction.Create(OpCodes.Stsfld, savedBoostField),
                    Instruction.Create(OpCodes.Ldloc, characterV), Instruction.Create(OpCodes.Ldfld, inventoryItemIdField), Instruction.Create(OpCodes.Stsfld, savedItemHashField),
                    Instruction.Create(OpCodes.Ldloc, entityV), Instruction.Create(OpCodes.Stsfld, savedEntityField),
                    Instruction.Create(OpCodes.Ldc_I4_1), Instruction.Create(OpCodes.Stsfld, hasSavedField),
                    Instruction.Create(OpCodes.Call, onSaveStateRef),
                    Instruction.Create(OpCodes.Ldstr, "[DART] Q -> savestate captured"), Instruction.Create(OpCodes.Call, debugLogRef),
                    afterCapture,
                    // R: restore savestate through the game's own command channel
                    Instruction.Create(OpCodes.Ldc_I4, 3), Instruction.Create(OpCodes.Call, bindDownRef), Instruction.Create(OpCodes.Brfalse, afterRestore),
                    Instruction.Create(OpCodes.Ldsfld, hasSavedField), Instruction.Create(OpCodes.Brfalse, afterRestore),
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Callvirt, predictedFrameGet),
                    Instruction.Create(OpCodes.Stloc, frameV), Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloca, trainingGMMV), Instruction.Create(OpCodes.Call, tryFindM),
                    Instruction.Create(OpCodes.Brfalse, afterRestore),
                    // CommandApplyPosition
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Newobj, caPosCtor0),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedEntityField), Instruction.Create(OpCodes.Stfld, caPosEntityRefFld),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedPosField), Instruction.Create(OpCodes.Stfld, caPosPosFld),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedVelFieldDef), Instruction.Create(OpCodes.Stfld, caPosVelFld),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedDirField), Instruction.Create(OpCodes.Stfld, caPosDirFld),
                    Instruction.Create(OpCodes.Callvirt, sendCommandM),
                    // CommandClearSpeedBoost
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Newobj, caBoostCtor0),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedEntityField), Instruction.Create(OpCodes.Stfld, caBoostEntityRefFld),
                    Instruction.Create(OpCodes.Callvirt, sendCommandM),
                    // CommandAddSpeedBoost
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Newobj, caAddCtor0),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedBoostField), Instruction.Create(OpCodes.Stfld, caAddAmountFld),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedEntityField), Instruction.Create(OpCodes.Stfld, caAddEntityRefFld),
                    Instruction.Create(OpCodes.Callvirt, sendCommandM),
                    // CommandUpdateCameraPosition
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Newobj, caCamCtor0),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedEntityField), Instruction.Create(OpCodes.Stfld, caCamEntityRefFld),
                    Instruction.Create(OpCodes.Callvirt, sendCommandM),
                    // CommandEquipItem
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Newobj, caEquipCtor0),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedEntityField), Instruction.Create(OpCodes.Stfld, caEquipEntityRefFld),
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldsfld, savedItemHashField), Instruction.Create(OpCodes.Stfld, caEquipItemHashFld),
                    Instruction.Create(OpCodes.Callvirt, sendCommandM),
                    // LapTime.RawValue = 7864320
                    Instruction.Create(OpCodes.Ldloc, trainingGMMV), Instruction.Create(OpCodes.Ldflda, lapTimeField), Instruction.Create(OpCodes.Ldc_I8, 7864320L), Instruction.Create(OpCodes.Stfld, fpRawField),
                    Instruction.Create(OpCodes.Ldc_I4_1), Instruction.Create(OpCodes.Stsfld, runInvalidatedField),
                    Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Stsfld, runInvalidatedBySlowMoField),
                    // SR2_CamSnapUntil = Time.time + 0.1f; SR2_FastCam = true;
                    Instruction.Create(OpCodes.Call, getTimeRef), Instruction.Create(OpCodes.Ldc_R4, 0.1f), Instruction.Create(OpCodes.Add), Instruction.Create(OpCodes.Stsfld, camSnapUntilField),
                    Instruction.Create(OpCodes.Ldc_I4_1), Instruction.Create(OpCodes.Stsfld, fastCamFieldRef),
                    Instruction.Create(OpCodes.Call, onLoadStateRef),
                    Instruction.Create(OpCodes.Ldstr, "[DART] R -> savestate restored (timer = 2:00, item restored, fastcam 0.1s)"), Instruction.Create(OpCodes.Call, debugLogRef),
                    afterRestore,
                    // 1: clear PB for current stage/layout, then restart (practice only)
                    Instruction.Create(OpCodes.Ldc_I4, 4), Instruction.Create(OpCodes.Call, bindDownRef), Instruction.Create(OpCodes.Brfalse, afterResetPb),
                    Instruction.Create(OpCodes.Ldstr, "[DART] '1' pressed -> attempting ResetCurrentPB"), Instruction.Create(OpCodes.Call, debugLogRef),
                    Instruction.Create(OpCodes.Call, resetCurrentPbM),
                    Instruction.Create(OpCodes.Ldstr, "[DART] '1' -> ResetCurrentPB returned"), Instruction.Create(OpCodes.Call, debugLogRef),
                    Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField), Instruction.Create(OpCodes.Ldfld, smSimSysField), Instruction.Create(OpCodes.Callvirt, predictedFrameGet),
                    Instruction.Create(OpCodes.Stloc, frameV), Instruction.Create(OpCodes.Ldloc, frameV), Instruction.Create(OpCodes.Ldloca, trainingGMMV), Instruction.Create(OpCodes.Call, tryFindM),
                    Instruction.Create(OpCodes.Brfalse, afterResetPb),
                    Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Stsfld, runInvalidatedField),
                    Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Stsfld, runInvalidatedBySlowMoField),
                    Instruction.Create(OpCodes.Ldsfld, instanceField), Instruction.Create(OpCodes.Ldfld, sceneLoaderField), Instruction.Create(OpCodes.Callvirt, restartLevelM),
                    Instruction.Create(OpCodes.Ldstr, "[DART] '1' -> level restarted"), Instruction.Create(OpCodes.Call, debugLogRef),
                    afterResetPb,
                };
                // Every element goes before the same original first instruction, so the prologue
                // runs in list order ahead of the game's Update code.
                foreach (var hk in hotkeyIL) updateIL.InsertBefore(origFirst, hk);
                Console.WriteLine("[Update] Injected Insert/4/Q/R hotkeys + mod gate.");

                // SR2_ResetCurrentPB: zero the current stage+layout's best time in place,
                // save, then reset the HUD best time to 2:00. Every guard logs its reason.
                resetCurrentPbM.Body = new MethodBody(resetCurrentPbM) { InitLocals = true };
                {
                    // The locals below hold the save manager, the record list, the current stage
                    // and layout keys, the loop index, a copy of one record, the Quantum frame,
                    // the training pointer, a changed flag and the HUD instance.
                    var saveManagerV = new VariableDefinition(asm.MainModule.ImportReference(saveManagerType));
                    var listV        = new VariableDefinition(asm.MainModule.ImportReference(blltListGI));
                    var stageIdV     = new VariableDefinition(asm.MainModule.TypeSystem.Int32);
                    var layoutIdV    = new VariableDefinition(asm.MainModule.TypeSystem.String);
                    var idxV         = new VariableDefinition(asm.MainModule.TypeSystem.Int32);
                    // Records are handled as values: get_Item yields a copy in this local, which
                    // must be written back with set_Item after editing.
                    var itemV        = new VariableDefinition(asm.MainModule.ImportReference(bestLevelLapTimeType));
                    var pbFrameV     = new VariableDefinition(asm.MainModule.ImportReference(frameT));
                    var pbTrainingV  = new VariableDefinition(trainingGMMPtr);
                    var pbUpdatedV   = new VariableDefinition(asm.MainModule.TypeSystem.Boolean);
                    var hudV         = new VariableDefinition(hudChronoT1);
                    resetCurrentPbM.Body.Variables.Add(saveManagerV);
                    resetCurrentPbM.Body.Variables.Add(listV);
                    resetCurrentPbM.Body.Variables.Add(stageIdV);
                    resetCurrentPbM.Body.Variables.Add(layoutIdV);
                    resetCurrentPbM.Body.Variables.Add(idxV);
                    resetCurrentPbM.Body.Variables.Add(itemV);
                    resetCurrentPbM.Body.Variables.Add(pbFrameV);
                    resetCurrentPbM.Body.Variables.Add(pbTrainingV);
                    resetCurrentPbM.Body.Variables.Add(pbUpdatedV);
                    resetCurrentPbM.Body.Variables.Add(hudV);

                    var ilP   = resetCurrentPbM.Body.GetILProcessor();
                    // A single shared return instruction is the exit for every guard and for the
                    // normal end of the method.
                    var pbRet = Instruction.Create(OpCodes.Ret);
                    // BlockContext carries the processor and exit so DebugLogIfSet can emit each
                    // guard's branch and log.
                    var block = new BlockContext { ilP = ilP, pbRet = pbRet };
                    // Logged on every call, before any guard, so a press of bind 4 always leaves a
                    // trace.
                    ilP.Append(Instruction.Create(OpCodes.Ldstr, "[DART] ResetPB: enter"));
                    ilP.Append(Instruction.Create(OpCodes.Call, debugLogRef));
                    // Guard 1: SR2_ModEnabled
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, modEnField));
                    // Each guard pushes one value and hands DebugLogIfSet the message for the
                    // failing case: a false flag or result, or a null reference.
                    DebugLogIfSet("[DART] ResetPB: mod disabled", ref ctx, ref block);
                    // Guard 2: StellarManager.Instance != null
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField));
                    // Checked before the frame is fetched through StellarManager.Instance.
                    DebugLogIfSet("[DART] ResetPB: StellarManager.Instance null", ref ctx, ref block);
                    // Guard 3: practice mode
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, smSimSysField));
                    ilP.Append(Instruction.Create(OpCodes.Callvirt, predictedFrameGet));
                    ilP.Append(Instruction.Create(OpCodes.Stloc, pbFrameV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, pbFrameV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloca, pbTrainingV));
                    ilP.Append(Instruction.Create(OpCodes.Call, tryFindM));
                    // Clearing a PB is refused outside practice mode, just like the other hotkeys.
                    DebugLogIfSet("[DART] ResetPB: not in practice mode (TryFindTrainingModeManager=false)", ref ctx, ref block);
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, instanceField));
                    // Checked before SaveManager is read through GameManager.Instance.
                    DebugLogIfSet("[DART] ResetPB: GameManager.Instance null", ref ctx, ref block);
                    // saveManager = GameManager.Instance.SaveManager
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, instanceField));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, smGetter));
                    // Kept in a local because both the list lookup and the later Save call use it.
                    ilP.Append(Instruction.Create(OpCodes.Stloc, saveManagerV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, saveManagerV));
                    // Each link of the chain to the list is tested separately, so the log names
                    // the exact null link.
                    DebugLogIfSet("[DART] ResetPB: SaveManager null", ref ctx, ref block);
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, saveManagerV));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, saveManagerData));
                    DebugLogIfSet("[DART] ResetPB: SaveManager.Data null", ref ctx, ref block);
                    // list = saveManager.Data.BestStageLapTimes
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, saveManagerV));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, saveManagerData));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, saveDataBestStageLapTimes));
                    // The list is stored once and reused for Count, get_Item and set_Item inside
                    // the loop.
                    ilP.Append(Instruction.Create(OpCodes.Stloc, listV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, listV));
                    DebugLogIfSet("[DART] ResetPB: BestStageLapTimes list null", ref ctx, ref block);
                    // stageId / layoutId = StellarManager.Instance.DataSystem.MatchData.StageID.Hash / .StageLayout
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, dataSystemField));
                    // Only DataSystem is null-checked; MatchData and StageID are read by address
                    // as embedded values.
                    DebugLogIfSet("[DART] ResetPB: StellarManager.DataSystem null", ref ctx, ref block);
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, dataSystemField));
                    ilP.Append(Instruction.Create(OpCodes.Ldflda, dataSystemMatch));
                    ilP.Append(Instruction.Create(OpCodes.Ldflda, matchDataStageId));
                    // StageID is a HashString whose int Hash is the key compared against each
                    // record's StageID.Hash.
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, hashStringHashFld));
                    ilP.Append(Instruction.Create(OpCodes.Stloc, stageIdV));
                    ilP.Append(Instruction.Create(OpCodes.Ldsfld, stellarManagerInstanceField));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, dataSystemField));
                    ilP.Append(Instruction.Create(OpCodes.Ldflda, dataSystemMatch));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, matchDataLayoutId));
                    // Layout is a string key compared with String.op_Equality, so equal contents
                    // match.
                    ilP.Append(Instruction.Create(OpCodes.Stloc, layoutIdV));
                    // pbUpdated = false; idx = 0;
                    ilP.Append(Instruction.Create(OpCodes.Ldc_I4_0));
                    // pbUpdated records whether any record was zeroed; it alone decides whether
                    // Save runs.
                    ilP.Append(Instruction.Create(OpCodes.Stloc, pbUpdatedV));
                    ilP.Append(Instruction.Create(OpCodes.Ldc_I4_0));
                    ilP.Append(Instruction.Create(OpCodes.Stloc, idxV));

                    // Each label is the first instruction of its section: headL tests the index,
                    // bodyL starts an iteration, nextL increments and endL loads the changed flag.
                    var headL = Instruction.Create(OpCodes.Ldloc, idxV);
                    var bodyL = Instruction.Create(OpCodes.Ldloc, listV);
                    var endL  = Instruction.Create(OpCodes.Ldloc, pbUpdatedV);
                    var nextL = Instruction.Create(OpCodes.Ldloc, idxV);
                    // Jumping straight to the test means an empty list runs no iteration and ends
                    // with pbUpdated false.
                    ilP.Append(Instruction.Create(OpCodes.Br, headL));
                    ilP.Append(bodyL);
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, idxV));
                    // Loads list[idx] into the local copy.
                    ilP.Append(Instruction.Create(OpCodes.Callvirt, blltListItemR));
                    ilP.Append(Instruction.Create(OpCodes.Stloc, itemV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloca, itemV));
                    ilP.Append(Instruction.Create(OpCodes.Ldflda, blltStageId));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld,  hashStringHashFld));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, stageIdV));
                    // Different stage hash: go to the next record.
                    ilP.Append(Instruction.Create(OpCodes.Bne_Un, nextL));
                    ilP.Append(Instruction.Create(OpCodes.Ldloca, itemV));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, blltLayoutId));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, layoutIdV));
                    ilP.Append(Instruction.Create(OpCodes.Call, stringEqRef));
                    // Same stage but different layout: go to the next record.
                    ilP.Append(Instruction.Create(OpCodes.Brfalse, nextL));
                    ilP.Append(Instruction.Create(OpCodes.Ldloca, itemV));
                    ilP.Append(Instruction.Create(OpCodes.Ldfld, blltBestTime));
                    ilP.Append(Instruction.Create(OpCodes.Ldc_R4, 0f));
                    // Ble_Un also skips NaN; a BestTime of 0 or less counts as already cleared.
                    // Example: a stored 0 leaves pbUpdated false, so nothing is saved.
                    ilP.Append(Instruction.Create(OpCodes.Ble_Un, nextL));
                    ilP.Append(Instruction.Create(OpCodes.Ldloca, itemV));
                    ilP.Append(Instruction.Create(OpCodes.Ldc_R4, 0f));
                    // Zero is written into the local copy only; the list still holds the old value
                    // until set_Item.
                    ilP.Append(Instruction.Create(OpCodes.Stfld, blltBestTime));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, listV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, idxV));
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, itemV));
                    // Writes the edited copy back at the same index.
                    ilP.Append(Instruction.Create(OpCodes.Callvirt, blltListSetR));
                    ilP.Append(Instruction.Create(OpCodes.Ldc_I4_1));
                    // Every match is cleared, since the loop carries on through the whole list
                    // rather than stopping at the first hit.
                    ilP.Append(Instruction.Create(OpCodes.Stloc, pbUpdatedV));
                    // idx = idx + 1, then control falls into the loop test.
                    ilP.Append(nextL);
                    ilP.Append(Instruction.Create(OpCodes.Ldc_I4_1));
                    ilP.Append(Instruction.Create(OpCodes.Add));
                    ilP.Append(Instruction.Create(OpCodes.Stloc, idxV));
                    ilP.Append(headL);
                    ilP.Append(Instruction.Create(OpCodes.Ldloc, listV));
                    ilP.Append(Instruction.Create(OpCodes.Callvirt, blltListCountR));
                    // Continues while idx < Count; Count is re-read on every pass.
                    ilP.Append(Instruction.Create(OpCodes.Blt, bodyL));
                    // Leaves pbUpdated on the stack for the save decision that follows.
                    ilP.Append(endL);
                    // Save only if a record changed, then force the HUD best time to 2:00.
                    {
                        // doneL is the load of the final message, so a missing HUD still ends with
                        // the done log and the shared return.
                        var doneL = Instruction.Create(OpCodes.Ldstr, "[DART] ResetPB: done (HUD reset to 2:00)");
                        var nopSkipSave = Instruction.Create(OpCodes.Nop);
                        // Nothing changed: skip Save and go straight to the HUD update.
                        ilP.Append(Instruction.Create(OpCodes.Brfalse, nopSkipSave));
                        ilP.Append(Instruction.Create(OpCodes.Ldloc, saveManagerV));
                        // Save is called on the same manager whose Data list was edited.
                        ilP.Append(Instruction.Create(OpCodes.Callvirt, saveManagerSaveM));
                        ilP.Append(Instruction.Create(OpCodes.Ldstr, "[DART] ResetPB: cleared PB for current stage/layout and saved"));
                        ilP.Append(Instruction.Create(OpCodes.Call, debugLogRef));
                        ilP.Append(nopSkipSave);
                        // Equivalent to FindObjectOfType(typeof(TrainingMatchHUDChronometer)),
                        // with isinst casting the returned Object.
                        ilP.Append(Instruction.Create(OpCodes.Ldtoken, hudChronoT1));
                        ilP.Append(Instruction.Create(OpCodes.Call, getTypeFromHandleRef));
                        ilP.Append(Instruction.Create(OpCodes.Call, findObjectOfTypeRef));
                        ilP.Append(Instruction.Create(OpCodes.Isinst, hudChronoT1));
                        ilP.Append(Instruction.Create(OpCodes.Stloc, hudV));
                        ilP.Append(Instruction.Create(OpCodes.Ldloc, hudV));
                        // No chronometer in the scene: skip the HUD update but still log done.
                        ilP.Append(Instruction.Create(OpCodes.Brfalse, doneL));
                        ilP.Append(Instruction.Create(OpCodes.Ldloc, hudV));
                        // 120.0 is written into bestTime, which the done message reports as 2:00.
                        ilP.Append(Instruction.Create(OpCodes.Ldc_R4, 120.0f));
                        ilP.Append(Instruction.Create(OpCodes.Stfld, bestTimeField));
                        ilP.Append(Instruction.Create(OpCodes.Ldloc, hudV));
                        // UpdateBestTimeText refreshes the label from the new bestTime.
                        ilP.Append(Instruction.Create(OpCodes.Call, updateBestText));
                        ilP.Append(doneL);
                        ilP.Append(Instruction.Create(OpCodes.Call, debugLogRef));
                        // The shared return instruction, also the target of every guard branch, is
                        // placed last.
                        ilP.Append(pbRet);
                    }
                }
                Console.WriteLine("[CheatsManager] Added SR2_ResetCurrentPB (1 = clear PB in practice) with per-guard diagnostic logging.");

                // ── LateUpdate: release SR2_FastCam once the snap window expires ──
                var oldLateUpdate = cheatsManager.Methods.FirstOrDefault(m => m.Name == "LateUpdate");
                // Any existing LateUpdate is removed before the new one is added, so the class
                // keeps a single LateUpdate and the old body is gone.
                if (oldLateUpdate != null) cheatsManager.Methods.Remove(oldLateUpdate);
                var luMethod = new MethodDefinition("LateUpdate",
                    MethodAttributes.Private | MethodAttributes.HideBySig,
                    asm.MainModule.TypeSystem.Void);
                // The method is given a fresh empty body before any IL is appended.
                luMethod.Body = new MethodBody(luMethod) { InitLocals = true };
                {
                    var il = luMethod.Body.GetILProcessor();
                    var retI = Instruction.Create(OpCodes.Ret);
                    il.Append(Instruction.Create(OpCodes.Ldsfld, modEnField));
                    // Does nothing while the mod is disabled, even if SR2_FastCam is still set.
                    il.Append(Instruction.Create(OpCodes.Brfalse, retI));
                    il.Append(Instruction.Create(OpCodes.Ldsfld, fastCamFieldRef));
                    // Nothing to release when the flag is already off.
                    il.Append(Instruction.Create(OpCodes.Brfalse, retI));
                    il.Append(Instruction.Create(OpCodes.Call, getTimeRef));
                    il.Append(Instruction.Create(OpCodes.Ldsfld, camSnapUntilField));
                    // Returns while Time.time < SR2_CamSnapUntil; Blt_Un also returns if either
                    // value is NaN. Example: window ends at 10.1, a call at 10.05 returns, a call
                    // at 10.12 clears the flag.
                    il.Append(Instruction.Create(OpCodes.Blt_Un, retI));
                    il.Append(Instruction.Create(OpCodes.Ldc_I4_0));
                    // Clearing the quantum.code flag brings InterpolateCameraToPosition back to
                    // its original body.
                    il.Append(Instruction.Create(OpCodes.Stsfld, fastCamFieldRef));
                    il.Append(Instruction.Create(OpCodes.Ldstr, "[DART] SR2_FastCam window ended; normal camera smoothing resumed"));
                    il.Append(Instruction.Create(OpCodes.Call, debugLogRef));
                    il.Append(retI);
                }
                cheatsManager.Methods.Add(luMethod);
                // After this line CheatsManager has its replacement LateUpdate.
                Console.WriteLine("[CheatsManager] Added LateUpdate (SR2_FastCam release on window expire).");

                // ── SR2_BeginRender: empty render hook; the quantum.code bypass handles the camera ──
                var addBR = new MethodDefinition("SR2_BeginRender",
                    MethodAttributes.Private | MethodAttributes.HideBySig,
                    asm.MainModule.TypeSystem.Void);
                // The parameter types come from the Action<,> found in UIRenderCamera, so ldftn
                // plus the delegate constructor accept this method.
                addBR.Parameters.Add(new ParameterDefinition("ctx", ParameterAttributes.None, contextArg));
                addBR.Parameters.Add(new ParameterDefinition("cam", ParameterAttributes.None, cameraArg));
                addBR.Body = new MethodBody(addBR);
                // The body only returns; the hook exists to be subscribed and unsubscribed.
                addBR.Body.GetILProcessor().Append(Instruction.Create(OpCodes.Ret));
                cheatsManager.Methods.Add(addBR);
                Console.WriteLine("[CheatsManager] Added SR2_BeginRender (empty; bypass handles camera).");

                // ── CheatsManager OnEnable/OnDisable subscribe/unsubscribe SR2_BeginRender ──
                var oldOE = cheatsManager.Methods.FirstOrDefault(m => m.Name == "OnEnable");
                // Any existing OnEnable is removed, so its original code no longer runs.
                if (oldOE != null) cheatsManager.Methods.Remove(oldOE);
                var newOE = new MethodDefinition("OnEnable",
                    MethodAttributes.Private | MethodAttributes.HideBySig,
                    asm.MainModule.TypeSystem.Void);
                newOE.Body = new MethodBody(newOE);
                {
                    var oil = newOE.Body.GetILProcessor();
                    // ldarg_0 is the delegate target, since SR2_BeginRender is an instance method.
                    oil.Append(Instruction.Create(OpCodes.Ldarg_0));
                    oil.Append(Instruction.Create(OpCodes.Ldftn, addBR));
                    oil.Append(Instruction.Create(OpCodes.Newobj, actorCtor));
                    // A plain call, not callvirt, matching the add accessor found in
                    // UIRenderCamera.
                    oil.Append(Instruction.Create(OpCodes.Call,  addMethod));
                    oil.Append(Instruction.Create(OpCodes.Ret));
                }
                cheatsManager.Methods.Add(newOE);
                var oldOD = cheatsManager.Methods.FirstOrDefault(m => m.Name == "OnDisable");
                // Any existing OnDisable is removed too, so only the unsubscribe below remains.
                if (oldOD != null) cheatsManager.Methods.Remove(oldOD);
                var newOD = new MethodDefinition("OnDisable",
                    MethodAttributes.Private | MethodAttributes.HideBySig,
                    asm.MainModule.TypeSystem.Void);
                newOD.Body = new MethodBody(newOD);
                {
                    var oil = newOD.Body.GetILProcessor();
                    oil.Append(Instruction.Create(OpCodes.Ldarg_0));
                    // A new delegate with the same target and method compares equal to the
                    // subscribed one, which lets the remove accessor find and drop it.
                    oil.Append(Instruction.Create(OpCodes.Ldftn, addBR));
                    oil.Append(Instruction.Create(OpCodes.Newobj, actorCtor));
                    oil.Append(Instruction.Create(OpCodes.Call,  removeMethod));
                    oil.Append(Instruction.Create(OpCodes.Ret));
                }
                cheatsManager.Methods.Add(newOD);
                // Reports the completed OnEnable/OnDisable pair around SR2_BeginRender.
                Console.WriteLine("[CheatsManager] Added OnEnable/OnDisable + SR2_BeginRender (camera-pin render hook).");

                // ── OnGUI: strip the game's legacy MODDED marker ──
                var oldOnGui = cheatsManager.Methods.FirstOrDefault(m => m.Name == "OnGUI");
                // Removed without a replacement, so CheatsManager no longer draws anything in
                // OnGUI.
                if (oldOnGui != null) cheatsManager.Methods.Remove(oldOnGui);
                Console.WriteLine("[CheatsManager] Stripped legacy OnGUI MODDED marker.");

                // ── TrainingMatchHUDChronometer.OnLapFinished -> SR2_RunInvalidated guard ──
                // A lap finished after a savestate restore is swallowed once; the flag then clears.
                var hudChronoType  = asm.MainModule.Types.First(t => t.Name == "TrainingMatchHUDChronometer");
                // The method must exist, or First throws before any IL is inserted.
                var onLapFinishedM = hudChronoType.Methods.First(m => m.Name == "OnLapFinished");
                var onLapFinishedIL = onLapFinishedM.Body.GetILProcessor();
                // Captured first so the prologue lands ahead of the original body, and the skip
                // label falls into it.
                var onLapFinishedFirst = onLapFinishedM.Body.Instructions[0];
                var onLapFinishedSkip = Instruction.Create(OpCodes.Nop);
                // When SR2_RunInvalidated is false, execution jumps to the skip nop and the
                // original OnLapFinished runs unchanged.
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Ldsfld, runInvalidatedField));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Brfalse, onLapFinishedSkip));
                // When it is true, both run flags are cleared, a line is logged and the method
                // returns, so exactly one finished lap after a restore is dropped.
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Ldc_I4_0));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Stsfld, runInvalidatedField));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Ldc_I4_0));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Stsfld, runInvalidatedBySlowMoField));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Ldstr, "[DART] OnLapFinished swallowed by savestate guard; SR2_RunInvalidated cleared, next lap will submit normally"));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Call, debugLogRef));
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, Instruction.Create(OpCodes.Ret));
                // The skip label sits directly before the original first instruction.
                onLapFinishedIL.InsertBefore(onLapFinishedFirst, onLapFinishedSkip);
                Console.WriteLine("[TrainingMatchHUDChronometer.OnLapFinished] Added SR2_RunInvalidated guard (auto-clears for next lap).");

                // ── TrainingMatchHUDChronometer.OnUpdate: show SLOW-MO / SAVESTATE while the run is invalidated ──
                var onUpdateM = hudChronoType.Methods.First(m => m.Name == "OnUpdate" && m.Parameters.Count == 0);
                // OnUpdate with no parameters gets a prologue that runs before its own code.
                var onUpdateIL = onUpdateM.Body.GetILProcessor();
                var onUpdateFirst = onUpdateM.Body.Instructions[0];
                var onUpdateSkip = Instruction.Create(OpCodes.Nop);
                // This ret both ends the invalidated path and is the exit when CurrentTimeText is
                // null.
                var onUpdateRet = Instruction.Create(OpCodes.Ret);
                var slowMoText = Instruction.Create(OpCodes.Ldstr, "SLOW-MO");
                var setTextCall = Instruction.Create(OpCodes.Callvirt, tmpTextSetText);
                // Not invalidated: jump to the skip nop and run the original OnUpdate.
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldsfld, runInvalidatedField));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Brfalse, onUpdateSkip));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldarg_0));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldfld, asm.MainModule.ImportReference(currTimeTextField)));
                // A null CurrentTimeText returns without touching it, and the original OnUpdate is
                // skipped too.
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Brfalse, onUpdateRet));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldarg_0));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldfld, asm.MainModule.ImportReference(currTimeTextField)));
                // The text object is already on the stack, so both branches reach the one set_text
                // call with the same stack shape: object, then string.
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldsfld, runInvalidatedBySlowMoField));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Brtrue, slowMoText));
                // Restore clears SR2_RunInvalidatedBySlowMo, so after a restore the label reads
                // SAVESTATE.
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Ldstr, "SAVESTATE"));
                onUpdateIL.InsertBefore(onUpdateFirst, Instruction.Create(OpCodes.Br, setTextCall));
                onUpdateIL.InsertBefore(onUpdateFirst, slowMoText);
                onUpdateIL.InsertBefore(onUpdateFirst, setTextCall);
                // Returning here skips the game's timer update, so the label stays frozen until a
                // lap clears the flag.
                onUpdateIL.InsertBefore(onUpdateFirst, onUpdateRet);
                // End of the prologue; the original OnUpdate body follows.
                onUpdateIL.InsertBefore(onUpdateFirst, onUpdateSkip);
                Console.WriteLine("[TrainingMatchHUDChronometer.OnUpdate] Added SLOW-MO/SAVESTATE freeze while SR2_RunInvalidated.");

                // Everything above exists only in memory until this Write; an exception anywhere
                // earlier leaves Assembly-CSharp.dll unchanged on disk.
                asm.Write();
                Console.WriteLine("\nPatched and saved Assembly-CSharp.dll + quantum.code.dll successfully!");
                // These lines echo the key legend for the bind indexes 0 to 4 used in the
                // prologue.
                Console.WriteLine("Hotkeys:");
                Console.WriteLine("  Insert : toggle mod (starts ENABLED)");
                Console.WriteLine("  4      : restart current level (practice; re-arms PB save)");
                Console.WriteLine("  Q      : capture savestate (practice)");
                Console.WriteLine("  R      : restore savestate (pos+vel+boost+item) + timer 2:00 + pin camera 5s (practice)");
                Console.WriteLine("  1      : clear PB for current stage/layout + restart level (practice)");
                // Same pause rule as the already-patched path: skipped for SR2_NO_PAUSE=1 or
                // redirected input.
                if (Environment.GetEnvironmentVariable("SR2_NO_PAUSE") != "1" && !Console.IsInputRedirected) {
                    Console.WriteLine("\nDone. Press any key to close.");
                    try { Console.ReadKey(true); } catch { }
                }
            }
        }
        finally {
            // Runs on success, on the early already-patched return and on exceptions, releasing
            // the assemblies the resolver opened.
            quantumResolver.Dispose();
        }
    }
}
