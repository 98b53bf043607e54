/*
 * Maps a plan coordinate x, y to a single elevation value.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil
{
    public delegate double ElevationField(double x, double y);
}
