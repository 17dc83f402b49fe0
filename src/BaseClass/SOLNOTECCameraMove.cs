/*
 * Lists camera moves covering pan directions, zoom, focus and brightness adjustments.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCameraMove
    {
        left, right, up, down, upLeft, upRight, downLeft, downRight, zoomIn, zoomOut, focusCloser, focusFarther, brightnessUp, brightnessDown
    }
}
