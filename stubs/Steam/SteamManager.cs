// Stand-in for the game's SteamManager: the behaviour that starts Steam when the game starts and pumps its
// callbacks every frame. It exists once Steam is first asked about; initialised only where Steam runs.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager s_instance;
    public bool m_bInitialized;

    static SteamManager()
    {
        var go = new GameObject("SteamManager");
        Object.DontDestroyOnLoad(go);
        s_instance = go.AddComponent<SteamManager>();
        s_instance.m_bInitialized = Client.Running;
    }

    void Update()
    {
        if (m_bInitialized) CallbackDispatcher.RunFrame();
    }
}
