/*
 * Each player carries this component, which decides that player's eye emission value and keeps a
 * glowing eye object tinted to match. Update re-reads the value at most once per quarter second,
 * or on the next frame after Refresh, and calls Apply when it changes. Apply builds the eyes on
 * first need, first as EyeShell's skinned copy of the face and otherwise as a head-bone-parented
 * model from an embedded asset bundle, then tints the material. LateUpdate discards the eyes
 * whenever the body mesh is swapped so the next read rebuilds them. The local player's value comes
 * from its saved parts and is pushed to the ZDO; every other player's comes from the ZDO.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimBarber
{
    /// <summary>Shows a player's glowing eyes, re-reading the eye value every quarter second and
    /// rebuilding the eyes only when it changes.</summary>
    internal class EyeGlow : MonoBehaviour
    {
        // Placement of the fallback eye model under the head bone.
        private static readonly Vector3 EyesPosition = new Vector3(-0.0063f, -0.0194f, -0.00017f);
        private static readonly Vector3 EyesRotation = new Vector3(-18.776f, -89.449f, -0.691f);
        /// <summary>
        /// CoverScale enlarges the fallback model by 12% over its base placement scale.
        /// </summary>
        private static readonly Vector3 EyesScale = new Vector3(0.00993f, 0.011539f, 0.01272f) * CoverScale;
        private static readonly FieldInfo BodyModelField =
            AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        private const string ObjName = "ValheimBarber_Eyes";
        private const float Interval = 0.25f;
        private const float CoverScale = 1.12f;
        /// <summary>
        /// Static and shared by every player; _loadTried makes the bundle load a one-time attempt
        /// per process, even when it fails.
        /// </summary>
        private static GameObject _prefab; // shared template + material, loaded once
        private static bool _loadTried;

        /// <summary>
        /// Read does not normally produce this value, so the first read always differs and triggers
        /// Apply.
        /// </summary>
        private Vector3 _current = new Vector3(-1f, -1f, -1f);   // sentinel: nothing applied yet
        private Player _player;
        private Transform _head;
        private GameObject _eyes;
        private Material _mat;
        private float _timer;
        private VisEquipment _vis;
        private SkinnedMeshRenderer _body;
        private Mesh _bodyMesh;

        private void Awake() => _player = GetComponent<Player>();

        /// <summary>
        /// Zeroing the timer makes the very next Update read and apply instead of waiting out the
        /// interval.
        /// </summary>
        internal void Refresh() => _timer = 0f;

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer <= 0f)
            {
                _timer = Interval;
                var v = Read();
                // The second condition retries the build every interval while a visible value has
                // no eyes object, for example after a failed build.
                if (v != _current || (v != Vector3.zero && _eyes == null))
                    Apply(v);
            }
            // Follows the body's show/hide. Checked every frame so the eyes don't lag behind
            // the body between the throttled reads above.
            if (_eyes != null && _current != Vector3.zero)
            {
                // Only for a non-zero value; for zero, Apply has already hidden the eyes and they
                // must stay hidden.
                var show = BodyVisible();
                if (_eyes.activeSelf != show) _eyes.SetActive(show);
            }
        }

        private SkinnedMeshRenderer GetBody()
        {
            // The renderer is cached after the first successful lookup; until then every call
            // retries the reflective read.
            if (_body != null) return _body;
            if (_vis == null) _vis = GetComponent<VisEquipment>();
            _body = _vis != null ? BodyModelField?.GetValue(_vis) as SkinnedMeshRenderer : null;
            return _body;
        }

        private bool BodyVisible()
        {
            var body = GetBody();
            // With no known body renderer the eyes are shown rather than hidden.
            if (body == null) return true;
            // Hidden whenever the body renderer is disabled, forced off or inactive.
            return body.enabled && !body.forceRenderingOff && body.gameObject.activeInHierarchy;
        }

        private void LateUpdate()
        {
            // When the body mesh changes, the shell is rebuilt to match.
            var body = GetBody();
            var mesh = body != null ? body.sharedMesh : null;
            // The shell was cut from the old mesh, so it is destroyed; resetting to the sentinel
            // and zeroing the timer makes the next Update rebuild against the new mesh. The
            // material is kept for reuse.
            if (mesh != _bodyMesh)
            {
                _bodyMesh = mesh;
                if (_eyes != null) { Destroy(_eyes); _eyes = null; }
                _current = new Vector3(-1f, -1f, -1f);
                _timer = 0f;
            }
        }

        /// <summary>A copy of the eye model's own material, or a material on a built-in shader
        /// when that is missing.</summary>
        private static Material GetGlowMaterial()
        {
            var prefab = GetPrefab();
            var source = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
            // A new Material copies the asset's material, so tinting it leaves the shared asset
            // untouched.
            if (source != null && source.sharedMaterial != null)
                return new Material(source.sharedMaterial);
            // Shaders are tried in this order and the first one found is used; if none is found
            // Apply gets null and builds nothing.
            foreach (var name in new[] { "Legacy Shaders/Self-Illumin/Diffuse", "Unlit/Color", "Sprites/Default", "Standard" })
            {
                var sh = Shader.Find(name);
                if (sh != null) return new Material(sh);
            }
            return null;
        }

        /// <summary>Fallback when the eyes model can't be carved against the body mesh: the same asset
        /// parented to the head bone.</summary>
        private GameObject CreateFallbackModel()
        {
            // The head bone is searched only until one is found, then reused.
            if (_head == null) _head = FindHead(transform, 0);
            var prefab = GetPrefab();
            if (_head == null || prefab == null) return null;   // no bone / asset missing - harmless either way

            var go = Instantiate(prefab, _head);                // under the head bone, so it tracks it exactly
            go.name = ObjName;
            // No physics on the copy.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            go.transform.localPosition = EyesPosition;
            go.transform.localRotation = Quaternion.Euler(EyesRotation);
            go.transform.localScale = EyesScale;

            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {                                                   // one tinted material across every renderer
                var mats = rend.sharedMaterials;
                // Every material slot is replaced with this instance's material, so one Tint call
                // colours every renderer of the model.
                for (int i = 0; i < mats.Length; i++) mats[i] = _mat;
                rend.sharedMaterials = mats;
            }
            return go;
        }

        private Vector3 Read()
        {
            // If the player object has a valid ZDO, follow it: it is the shared eye colour for
            // every client, including remote players. The local player writes its own value there.
            var nview = EyeData.NView(_player);
            Vector3 v;
            if (nview != null && nview.IsValid())
            {
                // The local player computes its value from its saved parts and publishes it, so
                // other clients see changes as soon as the ZDO syncs.
                if (_player != null && _player == Player.m_localPlayer)
                {
                    v = LocalValue();
                    EyeData.PushToZdo(_player, v);                          // keep the synced value current
                }
                else
                {
                    var z = nview.GetZDO();
                    v = z != null ? z.GetVec3(EyeData.ZdoKey, Vector3.zero) : Vector3.zero;
                }
            }
            else if (Game.instance == null)
            {
                v = LocalValue();                       // no game running yet
            }
            else
            {
                // Unlike LocalValue, this branch gives no eyes when nothing is saved instead of
                // the default colour.
                v = EyeData.GetParts(_player, out var rgb, out var i) ? EyeData.Combine(rgb, i) : Vector3.zero;
            }

            // Eyes turned off: show none, without erasing the wearer's saved value.
            if (!Plugin.EyesEnabled) return Vector3.zero;
            return v;
        }

        private Vector3 LocalValue()
        {
            // The boolean result is ignored on purpose: with nothing saved the configured defaults
            // are still shown.
            EyeData.GetParts(_player, out var rgb, out var i);
            return EyeData.Combine(rgb, i);
        }

        private void Apply(Vector3 v)
        {
            _current = v;
            // Zero only hides the object, so a later non-zero value re-tints it without
            // rebuilding.
            if (v == Vector3.zero) { if (_eyes != null) _eyes.SetActive(false); return; }
            if (_eyes == null)
            {
                if (_mat == null) _mat = GetGlowMaterial();
                // _current is already set, but Update's missing-eyes check retries the build each
                // interval.
                if (_mat == null) return;
                _eyes = EyeShell.Create(this, GetBody(), _mat);       // offset copy of the body's own
                                                                      // mesh, restricted to the eyes
                                                                      // region
                if (_eyes == null) _eyes = CreateFallbackModel();     // couldn't carve one - use the
                                                                      // bone-parented model
                if (_eyes == null) return;                            // nothing built at all yet
            }
            // Visibility follows the body at once, so a freshly built shell does not appear on a
            // hidden body.
            _eyes.SetActive(BodyVisible());
            Tint(_mat, v);
        }

        private static void Tint(Material m, Vector3 v)
        {
            if (m == null) return;
            // Colour and brightness are split back apart: v=(3,1.5,0) gives max 3, hue (1,0.5,0),
            // bright 1+2×0.25=1.5, base colour (1,0.5,0) and emission (1.5,0.75,0).
            var max = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
            var hue = max > 0.0001f ? new Color(v.x / max, v.y / max, v.z / max, 1f) : Color.black;
            // Past 1, brightness grows more slowly and only in the emission; the base colour stays
            // at 1x at most.
            float bright = max <= 1f ? max : 1f + (max - 1f) * 0.25f;
            var shape = hue * Mathf.Min(max, 1f); shape.a = 1f;      // eye shape, 1x max
            var halo = hue * bright; halo.a = 1f;                    // emission
            // Each property is set only if the shader has it, because the material may come from
            // the model or any of the fallback shaders.
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", halo);
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", shape);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", shape);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", shape);
        }

        private static Transform FindHead(Transform t, int depth)
        {
            // Depth-first with a depth limit of 12; the first transform whose lowercase name
            // contains "head" or "helmet_attach" wins.
            if (t == null || depth > 12) return null;
            var name = t.name.ToLowerInvariant();
            if (name == "head" || name.Contains("head") || name.Contains("helmet_attach") || name.Contains("head_attach"))
                return t;
            foreach (Transform child in t)
            {
                var found = FindHead(child, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The eye model, pulled out of the eyes asset bundle the mod ships as an embedded
        /// resource.</summary>
        private static GameObject GetPrefab()
        {
            // Returns the cached prefab, or null without retrying after one failed attempt.
            if (_prefab != null || _loadTried) return _prefab;
            _loadTried = true;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Matched by suffix, since manifest resource names carry a namespace prefix.
                var name = asm.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("high_elf_eyes"));
                if (name == null) { Plugin.Log.LogWarning("Olhos: modelo 'high_elf_eyes' não está na DLL."); return null; }
                byte[] data;
                using (var s = asm.GetManifestResourceStream(name))
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    data = m.ToArray();
                }
                var bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null) { Plugin.Log.LogWarning("Olhos: não deu pra carregar o AssetBundle dos olhos."); return null; }
                // The named asset is preferred; otherwise the first GameObject in the bundle is
                // used.
                _prefab = bundle.LoadAsset<GameObject>("high_elf_eyes")
                          ?? bundle.LoadAllAssets<GameObject>().FirstOrDefault();
                Plugin.Log.LogInfo(_prefab != null ? "Olhos: modelo carregado." : "Olhos: nenhum modelo no AssetBundle.");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"Olhos: erro carregando o modelo: {e}"); }
            return _prefab;
        }

        private void OnDestroy()
        {
            // Only this instance's eyes object and material copy are destroyed; the shared prefab
            // and the cached shell meshes stay in use.
            if (_eyes != null) Destroy(_eyes);
            if (_mat != null) Destroy(_mat);
        }
    }
}
