// Stand-in for the game's RoundDirector: the level's extraction points, which one is active, the haul
// goal and the haul taken so far, the valuables on the haul list, the cosmetic boxes and how many were
// extracted, and the end of the round once every point is complete.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    private List<GameObject> extractionPointList = new List<GameObject>();
    private bool extractionPointsFetched;
    private bool extractionPointActive;
    private ExtractionPoint extractionPointCurrent;
    private bool allExtractionPointsCompleted;
    /// <summary>The level's goal: what all points together ask for.</summary>
    private int haulGoal;
    /// <summary>What has been extracted this round.</summary>
    public int totalHaul;
    public int extractionPointsCompleted;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();
    /// <summary>At most this many cosmetic boxes count per round.</summary>
    public int cosmeticWorldObjectsExtractedMax = 3;
    /// <summary>The game's debug switch: weapons use no battery.</summary>
    internal bool debugInfiniteBattery;
    public PhotonView photonView;
    private float softLockTimer;

    public int HaulGoal => haulGoal;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Lists the level's extraction points and sets the goal from the level's valuables (the master's call).</summary>
    internal void StartRound(float goalShare)
    {
        ExtractionPointsFetch();
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float total = 0f;
        foreach (ValuableObject valuable in FindObjectsOfType<ValuableObject>())
            if (!valuable.GetComponent<EnemyValuable>()) total += valuable.dollarValueCurrent;
        int goal = Mathf.Max(1, Mathf.RoundToInt(total * goalShare));
        if (photonView.Networked())
            photonView.RPC(nameof(StartRoundRPC), RpcTarget.AllBuffered, goal);
        else
            StartRoundRPC(goal);
    }

    private void ExtractionPointsFetch()
    {
        extractionPointList = FindObjectsOfType<ExtractionPoint>().Select(point => point.gameObject).ToList();
        extractionPointsFetched = true;
    }

    [PunRPC]
    public void StartRoundRPC(int value, PhotonMessageInfo _info = default)
    {
        haulGoal = value;
        if (!extractionPointsFetched) ExtractionPointsFetch();
    }

    /// <summary>The goal of one point: an equal share of what is left of the level's goal.</summary>
    internal int PointGoal()
    {
        int left = extractionPointList.Count(entry => entry && entry.TryGetComponent(out ExtractionPoint point) && !point.IsComplete);
        return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0, haulGoal - totalHaul) / (float)Mathf.Max(1, left)));
    }

    /// <summary>Opens a point for delivery: it becomes the current one and locks the others.</summary>
    internal void ExtractionPointActivate(ExtractionPoint point)
    {
        if (extractionPointActive || !point) return;
        PhotonView view = point.GetComponent<PhotonView>();
        if (photonView.Networked() && view)
            photonView.RPC(nameof(ExtractionPointActivateRPC), RpcTarget.All, view.ViewID);
        else
            ActivatePoint(point);
    }

    [PunRPC]
    public void ExtractionPointActivateRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        PhotonView view = PhotonView.Find(photonViewID);
        if (view && view.TryGetComponent(out ExtractionPoint point)) ActivatePoint(point);
    }

    private void ActivatePoint(ExtractionPoint point)
    {
        extractionPointActive = true;
        extractionPointCurrent = point;
        foreach (GameObject entry in extractionPointList)
            if (entry && entry.TryGetComponent(out ExtractionPoint other) && other != point) other.Lock(true);
        if (SemiFunc.IsMasterClientOrSingleplayer()) point.Activate(PointGoal());
    }

    /// <summary>A point delivered its haul: the round takes it, and the other points open again.</summary>
    internal void ExtractionCompleted(ExtractionPoint point, int haul)
    {
        totalHaul += haul;
        extractionPointsCompleted++;
        if (extractionPointCurrent == point)
        {
            extractionPointActive = false;
            extractionPointCurrent = null;
        }
        foreach (GameObject entry in extractionPointList)
            if (entry && entry.TryGetComponent(out ExtractionPoint other) && !other.IsComplete) other.Lock(false);
        if (SemiFunc.IsMasterClientOrSingleplayer()) ExtractionCompletedAllCheck();
    }

    /// <summary>Tells everyone once every listed point is complete.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompletedAllCheck()
    {
        if (allExtractionPointsCompleted || extractionPointList.Count == 0) return;
        foreach (GameObject entry in extractionPointList)
            if (entry && entry.TryGetComponent(out ExtractionPoint point) && !point.IsComplete) return;
        if (PhotonNetwork.InRoom)
            photonView.RPC(nameof(ExtractionCompletedAllRPC), RpcTarget.All);
        else
            ExtractionCompletedAllRPC();
    }

    [PunRPC]
    public void ExtractionCompletedAllRPC(PhotonMessageInfo _info = default) => allExtractionPointsCompleted = true;

    /// <summary>Counts an extracted cosmetic box: the local player gets a draw token of its rarity.</summary>
    public void CosmeticWorldObjectExtracted(SemiFunc.Rarity rarity)
    {
        cosmeticWorldObjectsExtracted.Add(rarity);
        if (MetaManager.instance) MetaManager.instance.cosmeticTokens.Add((int)rarity);
    }

    private void Update()
    {
        // Every few seconds the master asks whether the level can still meet the active point's goal.
        if (!extractionPointActive || !ValuableDirector.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        softLockTimer -= Time.deltaTime;
        if (softLockTimer > 0f) return;
        softLockTimer = 5f;
        if (ValuableDirector.instance.SoftLockExtractionCheck() && extractionPointCurrent)
            ValuableDirector.instance.SurplusSpawn(extractionPointCurrent, extractionPointCurrent.Shortfall);
    }
}
