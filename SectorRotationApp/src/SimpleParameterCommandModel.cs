/*
 * Declares an empty internal class with no members or behavior.
 */
namespace SectorRotationApp
{
    class SimpleParameterCommandModel
    {
    }
}
