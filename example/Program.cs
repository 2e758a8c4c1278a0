using System;
using FfmpegSdk;

// Converts args[0] into args[1]; the output file's extension picks the format.
FFmpegUtil.test();
var ok = FFmpegUtil.Format(args[0], args[1]);
Console.WriteLine(ok ? "converted " + args[0] + " to " + args[1] : "conversion failed");
return ok ? 0 : 1;
