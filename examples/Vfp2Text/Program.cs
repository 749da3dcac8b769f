using Vfp2Text;

// A CheckResult filled as a check fills it: what it found, then each problem in Errors.
var result = new CheckResult
{
    PrgFound = true,
    PropsCount = 12,
    VfpVersion = "09.00.0000.7423",
    EngineVersion = "1.0.0",
    EngineOk = true,
};
Console.WriteLine($"PrgFound={result.PrgFound} PropsCount={result.PropsCount} VfpVersion={result.VfpVersion} EngineOk={result.EngineOk}");
Console.WriteLine($"AllOk: {result.AllOk}");

result.Errors.Add("Property 'Caption' has no value");
Console.WriteLine($"After an error: AllOk: {result.AllOk} ({string.Join("; ", result.Errors)})");
