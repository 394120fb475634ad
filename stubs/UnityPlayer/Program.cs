// Stand-in for the Unity player: the scene is one GameObject holding Bootstrap; frames run until Application.Quit.
using UnityEngine;

EngineHost.EchoLog = true;
new GameObject("Bootstrap").AddComponent<MonstersParty.Client.Bootstrap>();
EngineHost.Run();
