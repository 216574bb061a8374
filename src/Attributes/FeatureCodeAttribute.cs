/*
 * Marks a controller class or action method with a fixed feature code string.
 */
namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class FeatureCodeAttribute : Attribute
{
    public FeatureCodeAttribute(string code)
    {
        Code = code;
    }

    public string Code { get; }
}
