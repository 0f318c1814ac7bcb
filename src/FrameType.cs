/*
 * Numeric codes naming each kind of frame; zero is invalid and 255 signals disconnect.
 */
namespace LannoTix
{
    enum FrameType
    {
        INVALID = 0,

        ROTATIONS = 1,
        TRANSLATIONS = 2,
        MORPHS = 3,
        OBJECTS = 4,
        COLLIDERS = 5,

        IKRIG = 6,

        DISCONNECT = 255
    }
}
