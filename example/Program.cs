// Does a caller's part on the Unity stand-in: hands TrueOverdraw some renderers, turns the view on,
// tries both filters, then puts the originals back.

using System;
using UnityEngine;

var renderers = new[]
{
    new Renderer { name = "NoteCube", sharedMaterials = new[] { NewMaterial("Arrow") } },
    new Renderer { name = "Floor", sharedMaterials = new[] { NewMaterial("Stone") } },
    new Renderer { name = "Wall", sharedMaterials = new[] { null, NewMaterial("Brick") } }
};
// The getter hands out a copy of each array, so these snapshots keep the pre-Enable materials even
// after TrueOverdraw assigns new arrays.
var originals = Array.ConvertAll(renderers, r => r.sharedMaterials);
var overdrawColor = Shader.PropertyToID("_OverdrawColor");
var overdraw = new TrueOverdraw.TrueOverdraw(renderers);

overdraw.Enable();
// Each slot is described with its current material and the material at the same index in
// originals. "copy" prints True when the slot now holds a different object. A null slot is printed
// as "null" before GetColor would be called on it.
PrintSlots((material, original) =>
{
    if (material == null) return "null";
    var color = material.GetColor(overdrawColor);
    return $"{material.name}, _OverdrawColor {(color.r, color.g, color.b, color.a)}, copy: {material != original}";
});

overdraw.ShowOnlyTransparent();
PrintView();
overdraw.ShowOnlyOpaque();
PrintView();

overdraw.Disable();
// == here is Object's overload, so True means the very original object is back in the slot, and a
// destroyed material would read as null.
PrintSlots((material, original) => $"original back: {material == original}");
overdraw.Dispose();

Material NewMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };

float GlobalFloat(string name) => Shader.GetGlobalFloat(Shader.PropertyToID(name));

void PrintView() => Console.WriteLine($"{overdraw.overdrawType}: _OpaqueOverdrawOn {GlobalFloat("_OpaqueOverdrawOn")}, _TransparentOverdrawOn {GlobalFloat("_TransparentOverdrawOn")}");

void PrintSlots(Func<Material, Material, string> describe)
{
    for (var i = 0; i < renderers.Length; i++)
    {
        var materials = renderers[i].sharedMaterials;
        // originals[i] is indexed with the current array's j, so this relies on each renderer
        // keeping the same number of slots.
        for (var j = 0; j < materials.Length; j++) Console.WriteLine($"{renderers[i].name}[{j}]: {describe(materials[j], originals[i][j])}");
    }
}
