/*
 * Checks the plug-in's shader fix-ups. Materials built on the placeholder shader carry override
 * tags that name their real shader, keywords and render queue. The first test shows these are
 * applied when a title screen or a zone system starts, but only once a shader with the tagged name
 * exists. The second shows a ShaderReplacer on a camera moving its renderers' materials onto the
 * supported shader of the same name. That happens when the camera is enabled and again on later
 * frames. Both tests destroy the objects they create.
 */
using System.Linq;
using BowsBeforeHoes;
using UnityEngine;
using Xunit;

public class ShaderTests
{
    [Fact]
    public void TaggedPlaceholderMaterialsGetTheirShaderAtTitleAndWorldStart()
    {
        Session.Start();
        Shader placeholder = Shader.Find("Hidden/BBH/ShaderPlaceholder");
        Material creature = new(placeholder), piece = new(placeholder);
        creature.SetOverrideTag("BBH_Shader", "Custom/Creature");
        // The two keywords are separated by a double space; the assert below expects exactly two
        // keywords, with no empty one.
        creature.SetOverrideTag("BBH_Keywords", "_EMISSION  _NORMALMAP");
        creature.SetOverrideTag("BBH_Queue", "2450");
        piece.SetOverrideTag("BBH_Shader", "Custom/Piece");

        var title = new GameObject("StartGui", typeof(FejdStartup));
        Engine.Tick();
        Assert.Equal(("Custom/Creature", 2450), (creature.shader.name, creature.renderQueue));
        Assert.Equal(new[] { "_EMISSION", "_NORMALMAP" }, creature.shaderKeywords);
        // No shader named Custom/Piece exists yet, so the piece keeps its placeholder.
        Assert.Same(placeholder, piece.shader);

        var pieceShader = new Shader("Custom/Piece");
        ZoneSystem world = ZoneSystem.instance;
        var zone = new GameObject("ZoneSystem", typeof(ZoneSystem));
        Engine.Tick();
        Assert.Same(pieceShader, piece.shader);
        // Puts back the ZoneSystem.instance that the new ZoneSystem replaced.
        ZoneSystem.instance = world;
        foreach (Object o in new Object[] { title, zone, creature, piece, pieceShader }) Object.Destroy(o);
    }

    [Fact]
    public void ShaderReplacerSwapsShadersWhenEnabledAndBeforeRendering()
    {
        Session.Start();
        // An unsupported shader also named Standard; the replacer must trade it for the supported
        // one found by name.
        var bundled = new Shader("Standard", isSupported: false);
        var camera = new GameObject("Camera", typeof(Camera));
        camera.SetActive(false);
        var renderers = new[] { "Body", "Crystals" }.Select(n => new GameObject(n).AddComponent<MeshRenderer>()).ToArray();
        foreach (MeshRenderer r in renderers) r.sharedMaterial = new Material(bundled);
        camera.AddComponent<ShaderReplacer>().renderers = renderers;

        camera.SetActive(true);
        Material body = renderers[0].sharedMaterial;
        Shader standard = Resources.FindObjectsOfTypeAll<Shader>().Single(s => s.name == "Standard" && s.isSupported);
        Assert.Same(standard, body.shader);
        Assert.Equal("Custom/Creature", renderers[1].sharedMaterial.shader.name);
        // Setting the shader back shows the swap is made again on a later frame, not only when the
        // camera is enabled.
        body.shader = bundled;
        Engine.Tick();
        Assert.Same(standard, body.shader);
        foreach (Object o in new Object[] { camera, renderers[0].gameObject, renderers[1].gameObject, bundled }) Object.Destroy(o);
    }
}
