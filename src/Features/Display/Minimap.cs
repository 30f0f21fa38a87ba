/*
 * Shows a live copy of the game's map view as a square overlay during a level. Each Refresh checks
 * that the setting is on and the level is in its main state, and steps aside while the map tool is
 * active. Otherwise it switches the game map on if needed, finds the map camera by name, clones it
 * into a private camera that renders into a texture, copies the source pose and applies size,
 * position and opacity from the settings. forcedActive records whether the overlay turned the map
 * on, so hiding hands the map back only in that case. MapOverlayState.Active mirrors whether the
 * overlay is shown.
 */
using BepInEx.Configuration;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Display;

internal sealed class Minimap : VisualElement
{
    /// <summary>
    /// Resolved once by reflection; if the field is missing this is null, and the ?. with the
    /// is-bool test then treats the tool as inactive.
    /// </summary>
    private static readonly FieldInfo ToolActive = AccessTools.Field(typeof(MapToolController), "Active");
    private const string MapCameraName = "Dirt Finder Map Camera";
    private const int HudTextureSize = 1024;
    private readonly MinimapSettings settings;
    private Camera mapCamera;
    private Camera renderCamera;
    private RenderTexture hudTexture;
    private float nextCameraSearch;
    /// <summary>
    /// Set only when Refresh switched the map on itself; Disable turns the map back off only while
    /// this is set.
    /// </summary>
    private bool forcedActive;
    internal Minimap(MinimapSettings settings)
    {
        this.settings = settings;
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.overflow = Overflow.Hidden;
        UiStyle.Outline(this);
        UiStyle.Round(this, 10);
        style.display = DisplayStyle.None;
    }
    internal void Reset()
    {
        Disable(restoreMap: true);
        ReleaseRenderCamera();
    }
    internal void Refresh(bool gameplay)
    {
        if (!settings.Enabled.Value || !gameplay
            || !SemiFunc.RunIsLevel() || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main || !LevelGenerator.Instance)
        {
            Disable(true);
            return;
        }
        // While the map tool is in use the overlay hides but leaves the map on, and forcedActive
        // is cleared, so the map no longer counts as turned on by the overlay.
        if (MapToolController.instance && ToolActive?.GetValue(MapToolController.instance) is bool active && active)
        {
            Disable(false);
            return;
        }
        if (!Map.Instance)
        {
            Disable(true);
            return;
        }
        if (!Map.Instance.Active)
        {
            Map.Instance.ActiveSet(true);
            forcedActive = true;
        }
        EnsureCamera();
        if (!EnsureRenderCamera())
        {
            HideHud();
            return;
        }
        SyncRenderCamera();
        ApplyLayout();
        style.backgroundImage = new StyleBackground(Background.FromRenderTexture(hudTexture));
        style.display = DisplayStyle.Flex;
        MapOverlayState.Active = true;
    }
    private bool EnsureRenderCamera()
    {
        if (!mapCamera) return false;
        // The clone and the texture persist across calls and are rebuilt together whenever either
        // one is gone; the release first clears any half left over.
        if (renderCamera && hudTexture) return true;
        ReleaseRenderCamera();
        GameObject copy = Object.Instantiate(mapCamera.gameObject);
        copy.name = "RoomTools Map Camera";
        copy.tag = "Untagged";
        // The clone would otherwise bring a second AudioListener into the scene; components are
        // matched by type name.
        foreach (Component component in copy.GetComponents<Component>())
            if (component && component.GetType().Name == "AudioListener")
                Object.DestroyImmediate(component);
        // Detached at its world pose so the source's parent no longer moves it; SyncRenderCamera
        // copies the pose instead.
        copy.transform.SetParent(null, true);
        copy.SetActive(true);
        hudTexture = new RenderTexture(HudTextureSize, HudTextureSize, 24)
        {
            name = "RoomTools Map Texture",
        };
        hudTexture.filterMode = FilterMode.Bilinear;
        hudTexture.wrapMode = TextureWrapMode.Clamp;
        hudTexture.antiAliasing = 1;
        hudTexture.Create();
        renderCamera = copy.GetComponent<Camera>();
        renderCamera.targetTexture = hudTexture;
        // Clears to opaque black, so pixels the map doesn't draw show black whatever the source
        // camera's clear settings were.
        renderCamera.clearFlags = CameraClearFlags.SolidColor;
        renderCamera.backgroundColor = new Color(0f, 0f, 0f, 1f);
        renderCamera.enabled = true;
        return true;
    }
    private void SyncRenderCamera()
    {
        if (!renderCamera || !mapCamera) return;
        renderCamera.transform.SetPositionAndRotation(
            mapCamera.transform.position,
            mapCamera.transform.rotation);
        if (!renderCamera.enabled)
            renderCamera.enabled = true;
    }
    private void ReleaseRenderCamera()
    {
        if (renderCamera)
        {
            renderCamera.targetTexture = null;
            Object.DestroyImmediate(renderCamera.gameObject);
        }
        renderCamera = null;
        if (hudTexture)
        {
            hudTexture.Release();
            Object.DestroyImmediate(hudTexture);
        }
        hudTexture = null;
    }
    private void EnsureCamera()
    {
        if (mapCamera) return;
        // Unscaled time keeps the two-second retry going while the game is paused;
        // FindObjectsOfTypeAll also returns inactive cameras, and the first exact name match wins.
        if (Time.unscaledTime < nextCameraSearch) return;
        nextCameraSearch = Time.unscaledTime + 2f;
        foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
            if (camera && camera.name == MapCameraName)
            {
                mapCamera = camera;
                return;
            }
    }
    private void ApplyLayout()
    {
        // Clamps repeat the config ranges, e.g. a Size of 700 gives 600 px and an Opacity of 90
        // gives 0.9.
        int size = Mathf.Clamp(settings.Size.Value, 160, 600);
        style.width = size;
        style.height = size;
        style.left = Length.Percent(Mathf.Clamp(settings.PositionX.Value, 0, 95));
        style.top = Length.Percent(Mathf.Clamp(settings.PositionY.Value, 0, 95));
        style.opacity = Mathf.Clamp(settings.Opacity.Value, 25, 100) / 100f;
    }
    private void HideHud()
    {
        style.display = DisplayStyle.None;
        style.backgroundImage = StyleKeyword.None;
        if (renderCamera)
            renderCamera.enabled = false;
        MapOverlayState.Active = false;
    }
    private void Disable(bool restoreMap)
    {
        HideHud();
        // The map is switched off only when the caller asks and this class switched it on;
        // forcedActive is cleared either way.
        if (!restoreMap || !forcedActive)
        {
            forcedActive = false;
            return;
        }
        forcedActive = false;
        // Even then the map stays on if the map tool is active at this moment.
        if (Map.Instance && !(MapToolController.instance && ToolActive?.GetValue(MapToolController.instance) is bool active && active))
            Map.Instance.ActiveSet(false);
    }
}
