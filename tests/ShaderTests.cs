using System.Linq;
using BowsBeforeHoes;
using UnityEngine;
using Xunit;

public class ShaderTests
{
    [Fact]
    public void TaggedPlaceholderMaterialsTakeTheirShaderKeywordsAndQueueAtTheTitleScreenAndAtWorldStart()
    {
        Session.Start();
        Shader placeholder = Shader.Find("Hidden/BBH/ShaderPlaceholder");
        Material creature = new(placeholder), piece = new(placeholder), untagged = new(placeholder);
        creature.SetOverrideTag("BBH_Shader", "Custom/Creature");
        creature.SetOverrideTag("BBH_Keywords", "_EMISSION  _NORMALMAP");
        creature.SetOverrideTag("BBH_Queue", "2450");
        piece.SetOverrideTag("BBH_Shader", "Custom/Piece");
        piece.SetOverrideTag("BBH_Queue", "soon");

        var title = new GameObject("StartGui").AddComponent<FejdStartup>();
        Engine.Tick();
        Assert.Equal("Custom/Creature", creature.shader.name);
        Assert.Equal(new[] { "_EMISSION", "_NORMALMAP" }, creature.shaderKeywords);
        Assert.Equal(2450, creature.renderQueue);
        Assert.Same(placeholder, piece.shader);

        var pieceShader = new Shader("Custom/Piece", renderQueue: 2100);
        ZoneSystem world = ZoneSystem.instance;
        var zone = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        Engine.Tick();
        Assert.Same(pieceShader, piece.shader);
        Assert.Equal(2100, piece.renderQueue);
        Assert.Same(placeholder, untagged.shader);

        ZoneSystem.instance = world;
        foreach (Object o in new Object[] { title.gameObject, zone.gameObject, creature, piece, untagged, pieceShader }) Object.Destroy(o);
    }

    [Fact]
    public void AShaderReplacerSwapsItsRenderersShadersWhenEnabledAndBeforeEachRender()
    {
        Session.Start();
        var bundled = new Shader("Standard", isSupported: false);
        Material body = new(bundled), crystal = new(bundled);
        var camera = new GameObject("Camera");
        camera.SetActive(false);
        camera.AddComponent<Camera>();
        var renderers = new[] { new GameObject("Body"), new GameObject("Crystals") }.Select(go => go.AddComponent<MeshRenderer>()).ToArray();
        renderers[0].sharedMaterial = body;
        renderers[1].sharedMaterial = crystal;
        camera.AddComponent<ShaderReplacer>().renderers = renderers;

        camera.SetActive(true);
        Shader standard = Resources.FindObjectsOfTypeAll<Shader>().Single(s => s.name == "Standard" && s.isSupported);
        Assert.Same(standard, body.shader);
        Assert.Equal("Custom/Creature", crystal.shader.name);
        body.shader = bundled;
        Engine.Tick();
        Assert.Same(standard, body.shader);

        foreach (Object o in new Object[] { camera, renderers[0].gameObject, renderers[1].gameObject, body, crystal, bundled }) Object.Destroy(o);
    }
}
