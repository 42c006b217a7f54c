namespace Alneto.Core;

/// <summary>Names of the features a license can entitle.</summary>
public static class Features
{
    public const string Ai = "ai";

    public const string Watch = "watch";

    public const string Reports = "reports";
}
