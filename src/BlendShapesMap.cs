/*
 * Maps each weight's place in a morph frame to its face blend shape name through one shared static
 * array, so a weight's index looks up its name directly.
 */
using System.Linq;

namespace LannoTix
{
    /// <summary>
    /// The 17 nameless slots come from new string[17] and hold null; Concat then appends the 51
    /// names, giving 68 entries in all, so index 17 is eyeBlinkLeft and index 67 is noseSneerRight.
    /// </summary>
    static class BlendShapesMap
    {
        /// <summary>
        /// Names of the morph frame's weights by their place in the frame. Weights 0 to 16 have no
        /// name; 17 to 67 are the face blend shapes.
        /// </summary>
        public static readonly string[] names = new string[17].Concat(new[]
        {
            "eyeBlinkLeft", "eyeLookDownLeft", "eyeLookInLeft", "eyeLookOutLeft", "eyeLookUpLeft", "eyeSquintLeft", "eyeWideLeft",
            "eyeBlinkRight", "eyeLookDownRight", "eyeLookInRight", "eyeLookOutRight", "eyeLookUpRight", "eyeSquintRight", "eyeWideRight",
            "jawForward", "jawLeft", "jawRight", "jawOpen",
            "mouthClose", "mouthFunnel", "mouthPucker", "mouthLeft", "mouthRight", "mouthSmileLeft", "mouthSmileRight",
            "mouthFrownLeft", "mouthFrownRight", "mouthDimpleLeft", "mouthDimpleRight", "mouthStretchLeft", "mouthStretchRight",
            "mouthRollLower", "mouthRollUpper", "mouthShrugLower", "mouthShrugUpper", "mouthPressLeft", "mouthPressRight",
            "mouthLowerDownLeft", "mouthLowerDownRight", "mouthUpperUpLeft", "mouthUpperUpRight",
            "browDownLeft", "browDownRight", "browInnerUp", "browOuterUpLeft", "browOuterUpRight",
            "cheekPuff", "cheekSquintLeft", "cheekSquintRight", "noseSneerLeft", "noseSneerRight"
        }).ToArray();
    }
}
