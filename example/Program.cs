// The host's part and no more: activates the cameras of the device file, loads the recipes,
// registers the library and converts one image point on every registered FOV and back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Aurora.Api.DataType;
using VisionCalibrator;
using VisionCommon;

if (args.Length != 6)
{
    Console.WriteLine("usage: example <recipes.json> <devices.json> <width> <height> <x> <y>");
    return 1;
}

var devices = JsonSerializer.Deserialize<Dictionary<string, CamConfig>>(File.ReadAllText(args[1]));
foreach (var device in devices)
{
    VisionEnv.AuroraEnv.DeviceManager.Activate(device.Key, device.Value);
}
VisionRecipeManager.Load(args[0]);
CalibratorFactory.Register();
CoordConverterFactory.Register();

var imageSize = new ImageSize(int.Parse(args[2]), int.Parse(args[3]));
var imagePoint = new ImagePoint(double.Parse(args[4], CultureInfo.InvariantCulture), double.Parse(args[5], CultureInfo.InvariantCulture));
var calManager = CalAdapter.Instance.CalManager;
foreach (var fovInfo in CalibratorManager.GetCalibrators().Keys)
{
    var staticPoint = calManager.TransformToCalibratedSpace(fovInfo, imagePoint, imageSize);
    var imagePointBack = calManager.TransformToImagePoint(fovInfo, staticPoint, imageSize);
    Console.WriteLine($"{fovInfo.SubSysName} {fovInfo.FovName}: image {imagePoint} -> stage {staticPoint} -> image {imagePointBack}");
}
return 0;
