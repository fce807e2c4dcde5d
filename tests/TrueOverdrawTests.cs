using System;
using System.IO;
using UnityEngine;
using Xunit;
using Overdraw = TrueOverdraw.TrueOverdraw;
using OverdrawType = TrueOverdraw.TrueOverdraw.OverdrawType;

namespace TrueOverdraw.Tests
{
    // One class, so that no two tests share the stand-in's global Shader state at once.
    public class TrueOverdrawTests
    {
        private const string kKeyword = "OVERDRAW_VIEW";
        /// <summary>
        /// BlendValues returns its values in this order, so an expected array such as {1, 1, 0, 0,
        /// 0} lines up with these names position by position.
        /// </summary>
        private static readonly string[] _blendProperties = { "_BlendSrcFactor", "_BlendDstFactor", "_BlendSrcFactorA", "_BlendDstFactorA", "_BlendOp" };
        /// <summary>
        /// GlobalFloats keeps this order. For example, {1, 0, 1} reads as the view on, opaque off
        /// and transparent on.
        /// </summary>
        private static readonly string[] _globalFloats = { "_TrueOverdrawOn", "_OpaqueOverdrawOn", "_TransparentOverdrawOn" };
        private static readonly int _overdrawColor = Shader.PropertyToID("_OverdrawColor");

        public TrueOverdrawTests()
        {
            Shader.DisableKeyword(kKeyword);
            foreach (var property in _globalFloats) Shader.SetGlobalFloat(Shader.PropertyToID(property), 0);
        }

        private static Material NewMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };

        private static Renderer NewRenderer(string name, params Material[] materials) => new Renderer { name = name, sharedMaterials = materials };

        private static int[] BlendValues(Material material) => Array.ConvertAll(_blendProperties, p => material.GetInt(Shader.PropertyToID(p)));

        private static float[] GlobalFloats() => Array.ConvertAll(_globalFloats, p => Shader.GetGlobalFloat(Shader.PropertyToID(p)));

        [Fact]
        public void EnableSwapsInAdditiveCopiesAndTurnsTheViewOn()
        {
            var renderers = new[] { NewRenderer("Floor", NewMaterial("Stone"), NewMaterial("Moss")), NewRenderer("Sky", NewMaterial("Clouds")) };
            var originals = Array.ConvertAll(renderers, r => r.sharedMaterials);
            // Every blend property on both Floor originals gets 7. That lets the test tell the
            // copies' new values apart from untouched originals, as it checks on Moss further
            // down.
            foreach (var material in originals[0]) foreach (var property in _blendProperties) material.SetInt(Shader.PropertyToID(property), 7);
            var overdraw = new Overdraw(renderers);

            overdraw.Enable();

            for (var i = 0; i < renderers.Length; i++)
            for (var j = 0; j < originals[i].Length; j++)
            {
                var copy = renderers[i].sharedMaterials[j];
                Assert.NotSame(originals[i][j], copy);
                Assert.Equal(new[] { 1, 1, 0, 0, 0 }, BlendValues(copy));
            }
            Assert.Equal(new[] { 7, 7, 7, 7, 7 }, BlendValues(originals[0][1]));
            Assert.True(Shader.IsKeywordEnabled(kKeyword));
            Assert.Equal(new[] { 1f, 1f, 1f }, GlobalFloats());
            Assert.Equal(OverdrawType.Everything, overdraw.overdrawType);
        }

        /// <summary>
        /// Each of the first nine cases puts Note, Bomb, Obstacle, Slider or BeatEffect in either
        /// the renderer name or the material name and expects green (0, 1, 0, 0). The plain Mesh
        /// and Plain pair expects red (1, 0, 0, 0).
        /// </summary>
        [Theory]
        [InlineData("NoteArrow", "Plain", true)]
        [InlineData("BombMesh", "Plain", true)]
        [InlineData("ObstacleFrame", "Plain", true)]
        [InlineData("SliderBody", "Plain", true)]
        [InlineData("Mesh", "NoteMat", true)]
        [InlineData("Mesh", "BombMat", true)]
        [InlineData("Mesh", "ObstacleMat", true)]
        [InlineData("Mesh", "SliderMat", true)]
        [InlineData("Mesh", "BeatEffectMat", true)]
        [InlineData("Mesh", "Plain", false)]
        public void EnableTintsGameplayGreenAndSceneryRed(string rendererName, string materialName, bool gameplay)
        {
            var renderer = NewRenderer(rendererName, NewMaterial(materialName));

            new Overdraw(new[] { renderer }).Enable();

            Assert.Equal(gameplay ? new Color(0, 1, 0, 0) : new Color(1, 0, 0, 0), renderer.sharedMaterials[0].GetColor(_overdrawColor));
        }

        [Fact]
        public void DisablePutsTheOriginalsBackAndSkipsDestroyedRenderers()
        {
            var gone = NewRenderer("Gone", NewMaterial("Rock"));
            var kept = NewRenderer("Kept", NewMaterial("Stone"), NewMaterial("Moss"));
            var originals = kept.sharedMaterials;
            var overdraw = new Overdraw(new[] { gone, kept });
            // Gone is enabled here while still alive and is destroyed only after the second
            // Enable, so its slots hold copies at the moment Disable skips it.
            overdraw.Enable();
            var copies = kept.sharedMaterials;

            overdraw.Disable();

            Assert.Equal(originals, kept.sharedMaterials);
            Assert.False(Shader.IsKeywordEnabled(kKeyword));
            Assert.Equal(new[] { 0f, 0f, 0f }, GlobalFloats());
            Assert.Equal(OverdrawType.None, overdraw.overdrawType);

            overdraw.Enable();
            Assert.Equal(copies, kept.sharedMaterials);

            var goneCopies = gone.sharedMaterials;
            UnityEngine.Object.Destroy(gone);
            overdraw.Disable();
            Assert.Equal(originals, kept.sharedMaterials);
            Assert.Equal(goneCopies, gone.sharedMaterials);
        }

        [Fact]
        public void DisposePutsTheOriginalsBackAndDestroysTheCopies()
        {
            var original = NewMaterial("Stone");
            var renderer = NewRenderer("Floor", original);
            var overdraw = new Overdraw(new[] { renderer });
            overdraw.Enable();
            var copy = renderer.sharedMaterials[0];

            overdraw.Dispose();

            Assert.Same(original, renderer.sharedMaterials[0]);
            // This goes through Object's == overload, which is true once the copy is destroyed.
            // Assert.Null checks the bare reference and would fail here.
            Assert.True(copy == null);
        }

        [Fact]
        public void ShowFiltersSwitchOnlyTheOpaqueAndTransparentFloats()
        {
            var renderer = NewRenderer("Floor", NewMaterial("Stone"));
            var overdraw = new Overdraw(new[] { renderer });
            overdraw.Enable();
            var copies = renderer.sharedMaterials;

            overdraw.ShowOnlyTransparent();
            Assert.Equal(OverdrawType.Transparent, overdraw.overdrawType);
            // Transparent leaves _TrueOverdrawOn at 1, clears _OpaqueOverdrawOn and keeps
            // _TransparentOverdrawOn at 1.
            Assert.Equal(new[] { 1f, 0f, 1f }, GlobalFloats());

            overdraw.ShowOnlyOpaque();
            Assert.Equal(OverdrawType.Opaque, overdraw.overdrawType);
            Assert.Equal(new[] { 1f, 1f, 0f }, GlobalFloats());

            overdraw.ShowEverything();
            Assert.Equal(OverdrawType.Everything, overdraw.overdrawType);
            Assert.Equal(new[] { 1f, 1f, 1f }, GlobalFloats());
            // Switching filters changes only globals, so the copies from Enable stay in place
            // through all three calls.
            Assert.Equal(copies, renderer.sharedMaterials);
        }

        [Fact]
        public void NullSlotStaysNullWithAWarningWhileTheOthersGetCopies()
        {
            var original = NewMaterial("Stone");
            var renderer = NewRenderer("Floor", null, original);
            var overdraw = new Overdraw(new[] { renderer });
            var console = Console.Out;
            var log = new StringWriter();

            Console.SetOut(log);
            overdraw.Enable();
            Console.SetOut(console);

            Assert.Contains("Material on Floor is null.", log.ToString());
            Assert.Null(renderer.sharedMaterials[0]);
            // Stone has no gameplay word in either name, so the copy in slot 1 gets the red tint.
            Assert.Equal(new Color(1, 0, 0, 0), renderer.sharedMaterials[1].GetColor(_overdrawColor));

            overdraw.Disable();
            // After Disable the null slot is still null and slot 1 holds the original again.
            Assert.Equal(new[] { null, original }, renderer.sharedMaterials);
        }
    }
}
