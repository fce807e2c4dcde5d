/*
 * Switches a set of renderers into an additive overdraw view and back by swapping their shared
 * materials. The constructor records each renderer's original shared materials and makes one copy
 * of each, in two arrays indexed by renderer and slot. Enable turns on a global shader keyword and
 * global floats, puts the copies on the renderers and sets them to additive blending with a color
 * chosen by name. Disable puts the originals back. The Show methods only change global floats.
 * Dispose restores the originals and then destroys the copies.
 */
#region

using UnityEngine;

#endregion

namespace TrueOverdraw
{
    public class TrueOverdraw : System.IDisposable
    {
        private const string kOverdrawViewKeyword = "OVERDRAW_VIEW";

        private static readonly int _blendSrcColorFactor = Shader.PropertyToID("_BlendSrcFactor");
        private static readonly int _blendDstColorFactor = Shader.PropertyToID("_BlendDstFactor");
        private static readonly int _blendSrcAlphaFactor = Shader.PropertyToID("_BlendSrcFactorA");
        private static readonly int _blendDstAlphaFactor = Shader.PropertyToID("_BlendDstFactorA");
        private static readonly int _blendOperation = Shader.PropertyToID("_BlendOp");
        private static readonly int _trueOverdrawProperty = Shader.PropertyToID("_TrueOverdrawOn");
        private static readonly int _transparentOverdraw = Shader.PropertyToID("_TransparentOverdrawOn");
        private static readonly int _opaqueOverdraw = Shader.PropertyToID("_OpaqueOverdrawOn");
        private static readonly int _overdrawColor = Shader.PropertyToID("_OverdrawColor");
        /// <summary>
        /// With additive blending, environment geometry builds up in the red channel and gameplay
        /// geometry in the green channel, so the two stay apart.
        /// </summary>
        private static readonly Color _environmentElementsColor = new Color(1, 0, 0, 0);
        private static readonly Color _gameplayElementsColor = new Color(0, 1, 0, 0);

        private readonly Renderer[] _renderers;
        /// <summary>
        /// Original materials, indexed [renderer][slot]. A slot that was null at construction stays
        /// null here.
        /// </summary>
        private readonly Material[][] _cachedSharedMaterials;
        /// <summary>
        /// Copies that this object owns. Only these get their blend state changed, and Dispose
        /// destroys them.
        /// </summary>
        private readonly Material[][] _cachedMaterialInstances;
        
        public int renderersLength => _renderers.Length;
        public OverdrawType overdrawType { get; private set; }

        public TrueOverdraw(Renderer[] renderers)
        {
            _renderers = renderers;
            _cachedSharedMaterials = new Material[_renderers.Length][];
            _cachedMaterialInstances = new Material[_renderers.Length][];

            for (var i = 0; i < _renderers.Length; i++)
            {
                // Slot counts are fixed here. Enable and Disable walk these lengths, not the
                // renderer's current material count.
                _cachedSharedMaterials[i] = new Material[_renderers[i].sharedMaterials.Length];
                _cachedMaterialInstances[i] = new Material[_renderers[i].sharedMaterials.Length];

                for (var j = 0; j < _renderers[i].sharedMaterials.Length; j++)
                {
                    // A null slot is left null in both arrays. Enable later logs a warning for it.
                    if (_renderers[i].sharedMaterials[j] == null) continue;
                    
                    _cachedSharedMaterials[i][j] = _renderers[i].sharedMaterials[j];
                    // Copying keeps the blend changes off the original material, which other
                    // renderers may share.
                    _cachedMaterialInstances[i][j] = new Material(_renderers[i].sharedMaterials[j]);
                }
            }
            
            overdrawType = OverdrawType.None;
        }

        public void Enable()
        {
            Shader.EnableKeyword(kOverdrawViewKeyword);
            overdrawType = OverdrawType.Everything;
            // Passing 1, 1, 1 turns true overdraw on and shows both opaque and transparent, which
            // matches Everything.
            SetGlobalFloats(1, 1, 1);

            for (var i = 0; i < _renderers.Length; i++)
            {
                // Unity's sharedMaterials getter returns a new array, so edits only take effect
                // once it is assigned back after the loop.
                var materials = _renderers[i].sharedMaterials;

                for (var j = 0; j < _cachedMaterialInstances[i].Length; j++)
                {
                    materials[j] = _cachedMaterialInstances[i][j];

                    if (materials[j] == null)
                    {
                        Debug.LogWarning($"Material on {_renderers[i].name} is null.");

                        continue;
                    }

                    // Each slot gets its own color, so one renderer can mix gameplay and
                    // environment colors across its materials.
                    var color = ResolveRendererColor(_renderers[i], materials[j]);
                    
                    SetMaterialValues(materials[j], color);
                }

                _renderers[i].sharedMaterials = materials;
            }
        }

        /// <summary>
        /// A match on either name picks gameplay. Contains is case-sensitive. For example, renderer
        /// "Wall" with material "NoteHD" gives green, while "note" in lower case matches nothing
        /// and gives red.
        /// </summary>
        private static Color ResolveRendererColor(Renderer renderer, Material material)
        {
            var rendererName = renderer.name;
            var materialName = material.name;

            return rendererName.Contains("Note") ||
                   rendererName.Contains("Bomb") ||
                   rendererName.Contains("Obstacle") ||
                   rendererName.Contains("Slider") ||
                   materialName.Contains("Note") ||
                   materialName.Contains("Bomb") ||
                   materialName.Contains("Obstacle") ||
                   materialName.Contains("Slider") ||
                   materialName.Contains("BeatEffect")
                ? _gameplayElementsColor
                : _environmentElementsColor;
        }

        public void Disable()
        {
            Shader.DisableKeyword(kOverdrawViewKeyword);
            overdrawType = OverdrawType.None;
            SetGlobalFloats(0, 0, 0);

            for (var i = 0; i < _cachedMaterialInstances.Length; i++)
            {
                // Renderers destroyed since construction compare equal to null in Unity and are
                // skipped.
                if (_renderers[i] == null) continue;

                var materials = _renderers[i].sharedMaterials;

                for (var j = 0; j < _cachedMaterialInstances[i].Length; j++)
                {
                    // Every slot gets its original back, including slots that were null.
                    materials[j] = _cachedSharedMaterials[i][j];
                }

                _renderers[i].sharedMaterials = materials;
            }
        }

        public void Dispose()
        {
            // Renderers are restored first, so none still points at a copy when it is destroyed.
            Disable();

            for (var i = 0; i < _cachedMaterialInstances.Length; i++)
            for (var j = 0; j < _cachedMaterialInstances[i].Length; j++)
                Object.Destroy(_cachedMaterialInstances[i][j]);
        }

        public void ShowEverything()
        {
            overdrawType = OverdrawType.Everything;
            // Only global floats change and the materials stay as they are, so this has a visible
            // effect only while the keyword is enabled.
            SetOverdrawValues(1, 1);
        }

        public void ShowOnlyTransparent()
        {
            overdrawType = OverdrawType.Transparent;
            SetOverdrawValues(0, 1);
        }

        public void ShowOnlyOpaque()
        {
            overdrawType = OverdrawType.Opaque;
            SetOverdrawValues(1, 0);
        }

        private static void SetGlobalFloats(float trueOverdraw, float opaque, float transparent)
        {
            Shader.SetGlobalFloat(_trueOverdrawProperty, trueOverdraw);

            SetOverdrawValues(opaque, transparent);
        }

        private static void SetOverdrawValues(float opaque, float transparent)
        {
            Shader.SetGlobalFloat(_opaqueOverdraw, opaque);
            Shader.SetGlobalFloat(_transparentOverdraw, transparent);
        }

        private static void SetMaterialValues(Material material, Color color)
        {
            // Color becomes src·1 + dst·1, so each fragment adds its output to the target and
            // pixels drawn more times come out brighter. Alpha becomes src·0 + dst·0, which is 0.
            material.SetInt(_blendSrcColorFactor, (int) UnityEngine.Rendering.BlendMode.One);
            material.SetInt(_blendDstColorFactor, (int) UnityEngine.Rendering.BlendMode.One);
            material.SetInt(_blendSrcAlphaFactor, (int) UnityEngine.Rendering.BlendMode.Zero);
            material.SetInt(_blendDstAlphaFactor, (int) UnityEngine.Rendering.BlendMode.Zero);
            material.SetInt(_blendOperation, (int) UnityEngine.Rendering.BlendOp.Add);
            material.SetColor(_overdrawColor, color);
        }

        /// <summary>
        /// Flags values combine bitwise: Transparent is 1, Opaque is 2, and Everything is 3.
        /// </summary>
        [System.Flags]
        public enum OverdrawType
        {
            None = 0,
            Transparent = 1,
            Opaque = 1 << 1,
            Everything = Transparent | Opaque
        }
    }
}
