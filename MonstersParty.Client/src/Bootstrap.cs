/*
 * Builds the whole scene from code when this component wakes. It sets up a solid-color camera
 * whose CameraRig starts at its overview pose, a directional sun, flat ambient light and linear
 * fog, then creates the network, board and UI objects. GameClient gets references to the network,
 * board, UI and camera rig, and the UI gets the game back before it is built. The board is built
 * last, from the Swamp layout.
 */
using UnityEngine;
namespace MonstersParty.Client
{
    /// Scene builder: camera (isometric, stylized), sun, ambient fog, network,
    /// board and UI — wired by hand, no editor needed.
    public sealed class Bootstrap : MonoBehaviour
    {
        void Awake()
        {
            Application.targetFrameRate = 60;
            Application.runInBackground = true;

            var camGo = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            var cam = camGo.GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.07f, 0.05f, 0.12f);
            cam.fieldOfView = 45f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 300f;
            camGo.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = false;
            var rig = camGo.AddComponent<CameraRig>();
            // Puts the camera at the overview pose at once, so the first frame starts there
            // instead of gliding in from the origin.
            rig.SnapToOverview();

            var sun = new GameObject("Sun", typeof(Light)).GetComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.93f, 0.85f);
            sun.intensity = 1.6f;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(55f, -30f, 0f);

            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.35f, 0.33f, 0.45f);
            // The fog color matches the camera background, so geometry between 45 and 110 units
            // fades into the clear color.
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.07f, 0.05f, 0.12f);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = 45f;
            RenderSettings.fogEndDistance = 110f;
            RenderSettings.reflectionIntensity = 0.35f;

            var net = gameObject.AddComponent<NetClient>();
            var board = new GameObject("Board").AddComponent<BoardView>();
            var ui = new GameObject("UI").AddComponent<UiController>();
            var game = gameObject.AddComponent<GameClient>();
            game.Net = net;
            game.Board = board;
            game.Ui = ui;
            game.Camera = rig;
            // Game is assigned before Build runs, so it is already set if Build needs it.
            ui.Game = game;
            ui.Build();
            board.Build(MonstersParty.Shared.Boards.Swamp);
        }
    }
}
