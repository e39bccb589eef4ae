/*
 * When the component is enabled and before each render, it swaps the shaders on the listed
 * renderers' shared materials for shaders looked up by name, and keeps the current shader when the
 * lookup returns null.
 */
using HarmonyLib;
using UnityEngine;

namespace BowsBeforeHoes;

public class ShaderReplacer : MonoBehaviour
{
    [Tooltip("Use this Field For Normal Renderers")]
    [SerializeField] internal Renderer[] renderers = null!;
    void OnPreRender()
    {
        Swap();
    }

    void OnEnable()
    {
        Swap();
    }

    void Swap()
    {
        foreach (var rendy in renderers)
        {
            foreach (var material in rendy.sharedMaterials)
            {
                // Crystal renderers always get the creature shader.
                string shaderName = rendy.gameObject.name.Contains("Crystals") ? "Custom/Creature" : material.shader.name;
                // These are shared materials, so the change also reaches every other renderer that
                // uses them.
                material.shader = PieceManager.MaterialReplacer.FindShader(shaderName) ?? material.shader;
            }
        }
    }
}
