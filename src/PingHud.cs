/*
 * Draws a small ping readout as world-space TextMeshPro text, attached to the player's left wrist,
 * right wrist or head. OnUpdate runs every frame: it hides the HUD when config or connection state
 * says so, and rebuilds it when the anchor changes. It then re-applies scale, position and
 * rotation, and rewrites the text only when a dirty flag is set. That flag is raised by
 * PingTracker.OnStatsUpdated through Initialize, by scene loads and by HUD creation. All state is
 * static, so there is at most one HUD object at a time.
 */
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppTMPro;
using System;
using System.Text;
using UnityEngine.UI;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace FusionPing
{
    public static class PingHud
    {
        /// <summary>
        /// Stays null until OnUpdate first finds an anchor, and is reset to null by DestroyHud so
        /// the next frame rebuilds it.
        /// </summary>
        private static GameObject? _hudObj;
        private static TextMeshPro? _tmp;
        private static HudAnchorMode _currentAnchor;
        /// <summary>
        /// Captured once from the first HUD material, before any shader swap, so wrist mode can
        /// restore it after head mode.
        /// </summary>
        private static Shader? _defaultTmpShader;
        private static Shader? _overlayTmpShader;
        /// <summary>
        /// Set even when Shader.Find returns null, so the lookup happens at most once per session.
        /// </summary>
        private static bool _shadersLookedUp;
        /// <summary>
        /// Starts true so the first HUD built after startup gets its text on its first visible
        /// frame.
        /// </summary>
        private static bool _textDirty = true;

        public static void Initialize()
        {
            // Subscribes without a guard, so calling this twice would mark dirty twice per stats
            // update, which is harmless.
            PingTracker.OnStatsUpdated += MarkDirty;
        }

        public static void MarkDirty()
        {
            _textDirty = true;
        }

        public static void OnSceneLoaded()
        {
            // Anchors from the old scene may no longer exist, so the HUD is dropped and rebuilt on
            // the next OnUpdate with fresh text.
            DestroyHud();
            _textDirty = true;
        }

        public static void DestroyHud()
        {
            if (_hudObj != null)
            {
                // Unity destroys the object at the end of the frame, so the fields are cleared now
                // to make the rest of the code treat the HUD as gone at once.
                UnityEngine.Object.Destroy(_hudObj);
                _hudObj = null;
                _tmp = null;
            }
        }

        public static void OnUpdate()
        {
            if (!ModConfig.IsModEnabled || !ModConfig.IsHudEnabled || (ModConfig.IsHudOnlyInServer && !PingTracker.IsConnected))
            {
                // Only deactivates the object, keeping it and its text; the dirty flag is left as
                // is, so pending changes are written once it shows again.
                if (_hudObj != null && _hudObj.activeSelf)
                {
                    _hudObj.SetActive(false);
                }
                return;
            }

            Transform? anchorTransform = GetAnchorTransform(ModConfig.ActiveHudAnchor);
            // Missing anchors, such as a rig that is not spawned, hide the HUD instead of leaving
            // it floating at its last place.
            if (anchorTransform == null)
            {
                if (_hudObj != null && _hudObj.activeSelf) _hudObj.SetActive(false);
                return;
            }

            // Create HUD if we don't have it, components are missing, or anchor changed
            if (_hudObj == null || _tmp == null || _currentAnchor != ModConfig.ActiveHudAnchor || _hudObj.transform.parent != anchorTransform)
            {
                CreateOrAttachHud(anchorTransform, ModConfig.ActiveHudAnchor);
            }

            if (_hudObj == null || _tmp == null) return;

            if (!_hudObj.activeSelf)
            {
                _hudObj.SetActive(true);
            }

            float handScale = GetAvatarHandMultiplier();
            // Scale with HUD setting and hand size
            float scale = (ModConfig.ActiveHudAnchor == HudAnchorMode.HeadHud ? 0.02f : 0.012f * handScale) * ModConfig.ActiveHudScale;
            _hudObj.transform.localScale = new Vector3(scale, scale, scale);

            if (ModConfig.ActiveHudAnchor == HudAnchorMode.HeadHud)
            {
                ApplyHeadCornerTransform(_hudObj.transform, ModConfig.ActiveHeadCorner);
            }
            else
            {
                // Wrist offsets with hand size compensation
                float zRot = ModConfig.ActiveHudAnchor == HudAnchorMode.RightWrist ? -90f : 90f;
                float wristHandDepth = ModConfig.GetHandOffsetForAvatar(GetCurrentAvatarId());
                // The offset sits along the anchor's local −Z and grows with hand size; a depth of
                // 0.05 with multiplier 1.1 puts the HUD at z = −0.055.
                _hudObj.transform.localPosition = new Vector3(0f, 0f, -(wristHandDepth * handScale));
                // Rolls the text 90° in opposite directions on each wrist so it reads the same way
                // on either hand.
                _hudObj.transform.localRotation = Quaternion.Euler(0f, 0f, zRot);
            }

            if (_textDirty)
            {
                _textDirty = false;
                UpdateText();
            }
        }

        private static Transform? GetAnchorTransform(HudAnchorMode mode)
        {
            try
            {
                switch (mode)
                {
                    case HudAnchorMode.LeftWrist:
                        // Prefers the palm transform and falls back to the hand's own transform
                        // when that is null.
                        return BoneLib.Player.LeftHand != null ? (BoneLib.Player.LeftHand.palmPositionTransform != null ? BoneLib.Player.LeftHand.palmPositionTransform : BoneLib.Player.LeftHand.transform) : null;
                    case HudAnchorMode.RightWrist:
                        return BoneLib.Player.RightHand != null ? (BoneLib.Player.RightHand.palmPositionTransform != null ? BoneLib.Player.RightHand.palmPositionTransform : BoneLib.Player.RightHand.transform) : null;
                    case HudAnchorMode.HeadHud:
                        return BoneLib.Player.Head != null ? BoneLib.Player.Head.transform : null;
                    default:
                        return null;
                }
            }
            catch
            {
                // Any exception while reading the rig counts as "no anchor", which OnUpdate treats
                // by hiding the HUD.
                return null;
            }
        }

        private static void CreateOrAttachHud(Transform parent, HudAnchorMode mode)
        {
            // Always starts from a fresh object, so a change of anchor never leaves an old HUD
            // behind.
            DestroyHud();
            _currentAnchor = mode;

            _hudObj = new GameObject("FusionPing_HUD");
            // Passing false keeps local values, so the position and rotation set next are measured
            // from the anchor.
            _hudObj.transform.SetParent(parent, false);

            if (mode == HudAnchorMode.HeadHud)
            {
                ApplyHeadCornerTransform(_hudObj.transform, ModConfig.ActiveHeadCorner);
            }
            else
            {
                float zRot = ModConfig.ActiveHudAnchor == HudAnchorMode.RightWrist ? -90f : 90f;
                float initHand = ModConfig.GetHandOffsetForAvatar(GetCurrentAvatarId());
                _hudObj.transform.localPosition = new Vector3(0f, 0f, -initHand);
                _hudObj.transform.localRotation = Quaternion.Euler(0f, 0f, zRot);
            }
            
            _tmp = _hudObj.AddComponent<TextMeshPro>();
            _tmp.alignment = TextAlignmentOptions.Center;
            _tmp.fontSize = 10f;
            _tmp.enableWordWrapping = false;
            _tmp.richText = true;
            _tmp.color = Color.white;

            // Must run after AddComponent, because it works on the material of this new
            // TextMeshPro.
            ApplyRenderMode(mode);
            
            _textDirty = true;
        }

        /// <summary>
        /// Head mode switches to the overlay shader, sets ZTest to 8 (Always) and uses queue 4500
        /// with the highest short sorting order, so the text draws over geometry in front of the
        /// face. Wrist mode restores the captured shader, ZTest 4 (LessEqual), queue 3000 and
        /// sorting order 0, so the hand can hide it.
        /// </summary>
        private static void ApplyRenderMode(HudAnchorMode mode)
        {
            if (_tmp == null) return;
            try
            {
                Material mat = _tmp.fontMaterial;
                if (mat == null) return;

                if (!_shadersLookedUp)
                {
                    _shadersLookedUp = true;
                    _defaultTmpShader = mat.shader;
                    _overlayTmpShader = Shader.Find("TextMeshPro/Distance Field Overlay");
                }

                if (mode == HudAnchorMode.HeadHud)
                {
                    if (_overlayTmpShader != null)
                    {
                        mat.shader = _overlayTmpShader;
                    }
                    if (mat.HasProperty("_ZTest"))
                    {
                        mat.SetInt("_ZTest", 8);
                    }
                    if (mat.HasProperty("unity_GUIZTestMode"))
                    {
                        mat.SetInt("unity_GUIZTestMode", 8);
                    }
                    mat.renderQueue = 4500;
                    _tmp.sortingOrder = 32767;
                }
                else
                {
                    if (_defaultTmpShader != null)
                    {
                        mat.shader = _defaultTmpShader;
                    }
                    if (mat.HasProperty("_ZTest"))
                    {
                        mat.SetInt("_ZTest", 4);
                    }
                    if (mat.HasProperty("unity_GUIZTestMode"))
                    {
                        mat.SetInt("unity_GUIZTestMode", 4);
                    }
                    mat.renderQueue = 3000;
                    _tmp.sortingOrder = 0;
                }
            }
            catch
            {
                // Ignore rendering errors for compatibility
            }
        }

        private static void UpdateText()
        {
            if (_tmp == null) return;

            // Offline mode shows only a grey label and skips stats and details.
            if (!PingTracker.IsConnected)
            {
                _tmp.text = "<color=#999999>OFFLINE</color>";
                return;
            }

            int ping = PingTracker.CurrentPingMs;
            float loss = PingTracker.CurrentLossPct;
            Color stateCol = PingTracker.GetPingColor(ping, loss);
            string hexState = ToHexRgb(stateCol);

            StringBuilder sb = new StringBuilder();
            
            if (PingTracker.IsHost)
            {
                int totalPlayers = PingTracker.PlayerStats.Count;
                sb.Append($"<color=#{hexState}>HOST</color> <color=#CCCCCC>({totalPlayers})</color>");
                // With no tracked players the host line shows just "HOST (0)" and no ping value.
                if (totalPlayers > 0)
                {
                    sb.Append($" <color=#{hexState}>{ping} ms</color>");
                }
            }
            else
            {
                // A negative ping is shown as "-- ms".
                string pingStr = ping >= 0 ? $"{ping} ms" : "-- ms";
                sb.Append($"<color=#{hexState}>{pingStr}</color>");
            }

            if (ModConfig.IsHudShowDetails)
            {
                sb.Append('\n');
                // Loss below 0.5% is left out, so the details line then shows only throughput; the
                // size and color tags opened in either branch are closed by the next append.
                if (loss >= 0.5f)
                {
                    sb.Append($"<size=65%><color=#FF8844>Loss {loss:0.0}%</color> | ");
                }
                else
                {
                    sb.Append("<size=65%><color=#AAAAAA>");
                }
                sb.Append($"IN {PingTracker.InKBps:0.0} OUT {PingTracker.OutKBps:0.0} KB/s</color></size>");
            }

            _tmp.text = sb.ToString();
        }

        /// <summary>
        /// Places the HUD 0.65 forward of the head, 0.32 to the side, tilted about 18° toward
        /// center; any other corner value leaves the transform as it is.
        /// </summary>
        private static void ApplyHeadCornerTransform(Transform t, HeadHudCorner corner)
        {
            switch (corner)
            {
                case HeadHudCorner.TopLeft:
                    t.localPosition = new Vector3(-0.32f, 0.24f, 0.65f);
                    t.localRotation = Quaternion.Euler(10f, -18f, 0f);
                    break;
                case HeadHudCorner.TopRight:
                    t.localPosition = new Vector3(0.32f, 0.24f, 0.65f);
                    t.localRotation = Quaternion.Euler(10f, 18f, 0f);
                    break;
                case HeadHudCorner.BottomLeft:
                    t.localPosition = new Vector3(-0.32f, -0.22f, 0.65f);
                    t.localRotation = Quaternion.Euler(-10f, -18f, 0f);
                    break;
                case HeadHudCorner.BottomRight:
                    t.localPosition = new Vector3(0.32f, -0.22f, 0.65f);
                    t.localRotation = Quaternion.Euler(-10f, 18f, 0f);
                    break;
            }
        }

        public static string? GetCurrentAvatarId()
        {
            try
            {
                RigManager? rigManager = BoneLib.Player.RigManager;
                // Uses the rig's avatar ID when it is not blank, and otherwise the avatar object's
                // name; any exception returns null.
                if (rigManager != null && !string.IsNullOrWhiteSpace(rigManager.avatarID))
                    return rigManager.avatarID;
                Avatar? avatar = BoneLib.Player.Avatar;
                return avatar != null ? avatar.name : null;
            }
            catch { return null; }
        }

        private static float GetAvatarHandMultiplier()
        {
            try
            {
                Avatar? avatar = BoneLib.Player.Avatar;
                if (avatar == null) return 1f;
                // Weight hand size higher than height
                float hSize = avatar.handSizeMult > 0.05f ? avatar.handSizeMult : 1f;
                float hPercent = avatar.heightPercent > 0.05f ? avatar.heightPercent : 1f;
                // Weights hand size 3:1 over height, with values of 0.05 or below replaced by 1.
                // For example, hand 1.2 and height 0.8 give 0.9 + 0.2 = 1.1, which is then clamped
                // to 0.25–5.
                return Math.Clamp(hSize * 0.75f + hPercent * 0.25f, 0.25f, 5.0f);
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Gives six hex digits without "#"; for example (1, 0.2, 0) gives 255, 51, 0, so "FF3300".
        /// </summary>
        private static string ToHexRgb(Color c)
        {
            int r = Math.Clamp((int)Math.Round(c.r * 255f), 0, 255);
            int g = Math.Clamp((int)Math.Round(c.g * 255f), 0, 255);
            int b = Math.Clamp((int)Math.Round(c.b * 255f), 0, 255);
            return $"{r:X2}{g:X2}{b:X2}";
        }
    }
}
