// Stands in for the game's debug components (Assembly-CSharp.dll, global namespace) that the
// patcher rewrites or reads call sites from: CheatsManager, PlayerDebugStats and UIRenderCamera.
using System.Text;
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The game's debug cheats: F5 lifts the player.</summary>
public class CheatsManager : MonoBehaviour
{
    public GameObject Player;
    public float LiftHeight = 5f;
    float _nextCheatTime;

    void Awake() { Debug.Log("[CheatsManager] cheats available (F5: lift player)"); }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.F5) || Player == null || Time.time < _nextCheatTime) return;
        _nextCheatTime = Time.time + 0.5f;
        Vector3 p = Player.transform.position;
        Player.transform.position = new Vector3(p.x, p.y + LiftHeight, p.z);
        Debug.Log("[CheatsManager] lifted " + Player.name);
    }
}

/// <summary>Shows each character's velocity from the predicted frame.</summary>
public unsafe class PlayerDebugStats : MonoBehaviour
{
    string _stats = "";

    void Update()
    {
        var stellar = StellarManager.Instance;
        Frame frame = stellar != null ? stellar.SimulationSystem.PredictedFrame : null;
        var sb = new StringBuilder();
        if (frame != null)
        {
            var filter = frame.Filter<SpeedRunnersCharacter, PhysicsBody>();
            while (filter.NextUnsafe(out EntityRef entity, out SpeedRunnersCharacter* character, out PhysicsBody* body))
                sb.Append($"#{entity.Index} boost {character->Boost.AsFloat:0.0} vel ({body->Velocity.X.AsFloat:0.0}, {body->Velocity.Y.AsFloat:0.0})  ");
        }
        _stats = sb.ToString();
    }

    void OnGUI()
    {
        if (_stats == "") return;
        GUI.Label(new Rect(10f, Screen.height - 40f, Screen.width - 20f, 30f), _stats);
    }
}

/// <summary>Keeps the UI camera on the camera that is about to render.</summary>
public class UIRenderCamera : MonoBehaviour
{
    public Camera UICamera;

    void OnEnable() { RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering; }
    void OnDisable() { RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering; }

    void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        if (UICamera == null || camera == UICamera) return;
        UICamera.transform.position = camera.transform.position;
    }
}
