/*
 * Three modes with explicit values: Fatest is zero, Medium one, Best two.
 */
namespace DorvaRa.API
{
    public enum MeshMode
    {
        Fatest = 0,
        Medium,
        Best
    }
}
