/*
 * Per-luminaire-definition scene multiplier; a new instance starts at 1.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpSceneLuminaireParameters
    {
        [ProtoMember(1)]
        public float SceneMultiplier { get; set; } = 1f;
    }
}
