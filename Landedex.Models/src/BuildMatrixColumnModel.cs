/*
 * One matrix dimension as a name and the value chosen for it.
 */
namespace Landedex.Models;

public class BuildMatrixColumnModel
{
    public string Name { get; set; }
    public string Value { get; set; }
}
