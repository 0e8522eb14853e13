/*
 * Declares integer-backed enumerations for camera moves, cover, light and switch categories, entry
 * errors, light modes, and movement, power, shower and snow-melt states. Every member has an
 * explicit number starting at zero, so casts to and from int stay stable.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Directions run zero to seven, followed by zoom, focus and brightness steps in up/down pairs.
    /// </summary>
    public enum SOLNOTECCameraMove
    {
        left = 0,
        right = 1,
        up = 2,
        down = 3,
        upLeft = 4,
        upRight = 5,
        downLeft = 6,
        downRight = 7,
        zoomIn = 8,
        zoomOut = 9,
        focusCloser = 10,
        focusFarther = 11,
        brightnessUp = 12,
        brightnessDown = 13
    }

    public enum SOLNOTECCoverCat
    {
        unknown = 0,
        shade = 1,
        curtain = 2,
        garagedoor = 3,
        door = 4,
        gate = 5
    }

    public enum SOLNOTECEntryError
    {
        none = 0,
        jammed = 1,
        objectInPath = 2,
        manuallyStopped = 3,
        /// <summary>
        /// Unknown is four here, because zero means no error, so a default value reads as none.
        /// </summary>
        unknown = 4
    }

    public enum SOLNOTECLightCat
    {
        unknown = 0,
        switched = 1,
        dimmable = 2,
        dimmableTunable = 3,
        colorHSV = 4,
        colorHSVTunable = 5
    }

    public enum SOLNOTECLightMode
    {
        hsv = 0,
        cct = 1
    }

    public enum SOLNOTECMoveState
    {
        /// <summary>
        /// Zero is unknown, so a default value claims no position.
        /// </summary>
        unknown = 0,
        closed = 1,
        opening = 2,
        opened = 3,
        closing = 4,
        stopped = 5
    }

    public enum SOLNOTECPowerState
    {
        /// <summary>
        /// A default-initialised value is off, since off is zero.
        /// </summary>
        off = 0,
        poweringOn = 1,
        on = 2,
        poweringOff = 3
    }

    public enum SOLNOTECShowerMode
    {
        unknown = 0,
        off = 1,
        adjusting = 2,
        almostReady = 3,
        ready = 4,
        paused = 5
    }

    public enum SOLNOTECSnowMeltMode
    {
        unknown = 0,
        off = 1,
        idle = 2,
        melting = 3
    }

    public enum SOLNOTECSwitchCat
    {
        unknown = 0,
        switched = 1,
        outlet = 2
    }
}
