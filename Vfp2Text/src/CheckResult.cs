/*
 * Holds a check's flags, counts and version strings, plus an error list that alone decides overall
 * success.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Vfp2Text;

/// <summary>提取起始信息</summary>
public class CheckResult
{
    public bool PrgFound { get; set; }
    public int PropsCount { get; set; }
    public string VfpVersion { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public bool EngineOk { get; set; }

    public List<string> Errors { get; } = [];

    /// <summary>
    /// True only when Errors is empty; flags such as PrgFound or EngineOk do not affect it.
    /// </summary>
    public bool AllOk => Errors.Count == 0;
}
