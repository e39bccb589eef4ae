// Stand-in for the game's own classes (global namespace): the type hierarchy. Members live in
// the other files of this folder, one file per area.
using System;
using UnityEngine;

public partial class Character : MonoBehaviour
{
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
}

public partial class BaseAI : MonoBehaviour
{
}

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
        }
    }
}

public partial class Inventory
{
}

public partial class InventoryGui : MonoBehaviour
{
}

public partial class InventoryGrid : MonoBehaviour
{
}

public partial class Hud : MonoBehaviour
{
}

public partial class UITooltip : MonoBehaviour
{
}

public partial class GuiScaler : MonoBehaviour
{
}

public partial class Container : MonoBehaviour
{
}

public partial class Terminal : MonoBehaviour
{
}

public partial class Menu : MonoBehaviour
{
}

public partial class FejdStartup : MonoBehaviour
{
}

public partial class Game : MonoBehaviour
{
}

public partial class Minimap : MonoBehaviour
{
}

public partial class MessageHud : MonoBehaviour
{
}

public partial class Chat : Terminal
{
}

public partial class Attack
{
}

public partial class Projectile : MonoBehaviour
{
}

public partial class Aoe : MonoBehaviour
{
}

public partial class HitData
{
}

public partial class SEMan
{
}

public partial class StatusEffect : ScriptableObject
{
}

public partial class SE_Stats : StatusEffect
{
}

public partial class SE_Shield : StatusEffect
{
}

public partial class SE_React : StatusEffect
{
}

[Serializable]
public partial class EffectList
{
}

public partial class VisEquipment : MonoBehaviour
{
}

public partial class GameCamera : MonoBehaviour
{
}

public partial class ShieldGenerator : MonoBehaviour
{
}

public partial class TeleportWorld : MonoBehaviour
{
}

public partial class TeleportWorldTrigger : MonoBehaviour
{
}

public partial class Recipe : ScriptableObject
{
}

public partial class Piece : MonoBehaviour
{
}

public partial class PieceTable : MonoBehaviour
{
}

public partial class ObjectDB : MonoBehaviour
{
}

public partial class ZNetScene : MonoBehaviour
{
}

public partial class ZNet : MonoBehaviour
{
}

public partial class ZNetView : MonoBehaviour
{
}

public partial class ZDO
{
}

public partial class ZNetPeer
{
}

public partial class ZRpc
{
}

public partial class ZRoutedRpc
{
}

public partial class ZPackage
{
}

public partial class ZoneSystem : MonoBehaviour
{
}

public partial class ZInput
{
}

public partial class Localization
{
}

public static partial class Utils
{
}

public partial class Skills : MonoBehaviour
{
}

public partial class SpawnAbility : MonoBehaviour
{
}

public partial struct Vector2i
{
}

public partial class ZSyncTransform : MonoBehaviour
{
}

public partial struct ZDOID
{
}

public partial class ZSocket
{
}

public partial class Tameable : MonoBehaviour
{
}

public partial interface IDestructible
{
}

public partial interface IProjectile
{
}

public partial class Heightmap : MonoBehaviour
{
}

public partial class Demister : MonoBehaviour
{
}

public partial class Floating : MonoBehaviour
{
}

public partial class TimedDestruction : MonoBehaviour
{
}

public partial class Switch : MonoBehaviour
{
}

public partial class GrapplingPoint : MonoBehaviour
{
}

public partial class GrapplingBlocker : MonoBehaviour
{
}

public partial class ArcheryTarget : MonoBehaviour
{
}

public partial class ShieldDomeImageEffect : MonoBehaviour
{
}

public partial class UIGroupHandler : MonoBehaviour
{
}

public partial class CraftingStation : MonoBehaviour
{
}
