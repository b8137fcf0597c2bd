// Stand-in for the vision system's common library (VisionCommon): subsystem and FOV keys, the
// recipes, and the recipe manager that reads them from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VisionCommon
{
    public enum eFovId
    {
        Fov1 = 1,
        Fov2,
        Fov3,
        Fov4,
    }

    public record SubSysInfo(int UnitId, string SubSysName);

    /// <summary>
    /// Equal on subsystem and FOV id only; the name is left out.
    /// </summary>
    public class FovInfo
    {
        private readonly SubSysInfo _SubSysInfo;

        public FovInfo(SubSysInfo subSysInfo, eFovId fovId, string fovName)
        {
            _SubSysInfo = subSysInfo;
            FovId = fovId;
            FovName = fovName;
        }

        public eFovId FovId { get; }
        public string FovName { get; }
        public string SubSysName => _SubSysInfo.SubSysName;

        public SubSysInfo ToSubSysInfo() => _SubSysInfo;

        public override bool Equals(object obj) => obj is FovInfo other && _SubSysInfo.Equals(other._SubSysInfo) && FovId == other.FovId;

        public override int GetHashCode() => HashCode.Combine(_SubSysInfo, FovId);
    }

    public class CalRecipe
    {
        public CoordSystem CoordSystem { get; set; }
        public StaticPoint ThetaOrigin { get; set; }
    }

    public class CoordConvRecipe
    {
        public CoordSystem CoordSystem { get; set; }
    }

    public class FovRecipe
    {
        public CalFovRecipe CalFovRecipe { get; set; }
        public CamRecipe CamRecipe { get; set; }
    }

    public class CalFovRecipe
    {
        public StaticPoint FovCenter { get; set; }
        public StaticPoint FovCenterOffset { get; set; }
        public Angle ErrRotationX { get; set; }
        public StaticPoint PixelSize { get; set; }
    }

    public class CamRecipe
    {
        public int CamId { get; set; }
    }

    public static class VisionRecipeManager
    {
        private class RecipeFile
        {
            public List<UnitData> Units { get; set; } = new();
        }

        private class UnitData
        {
            public int UnitId { get; set; }
            public List<SubSysData> SubSystems { get; set; } = new();
        }

        private class SubSysData
        {
            public string SubSysName { get; set; }
            public CalRecipe CalRecipe { get; set; }
            public CoordConvRecipe CoordConvRecipe { get; set; }
            public List<FovData> Fovs { get; set; } = new();
        }

        private class FovData
        {
            public eFovId FovId { get; set; }
            public string FovName { get; set; }
            public FovRecipe FovRecipe { get; set; }
        }

        private static RecipeFile _Recipes = new RecipeFile();

        /// <summary>
        /// Replaces all recipes with those of the file, then publishes the recipe-update event.
        /// </summary>
        public static void Load(string path)
        {
            _Recipes = JsonSerializer.Deserialize<RecipeFile>(File.ReadAllText(path));
            VisionEnv.AuroraEnv.EventObservable.Publish(VisionEventId.RECIPE_UPDATED, path);
        }

        public static List<int> GetUnitIds() => _Recipes.Units.Select(u => u.UnitId).ToList();

        public static List<SubSysInfo> GetSubSysInfos(int unitId) =>
            _Recipes.Units.Where(u => u.UnitId == unitId)
                          .SelectMany(u => u.SubSystems, (u, s) => new SubSysInfo(u.UnitId, s.SubSysName))
                          .ToList();

        public static List<FovInfo> GetFovInfos() =>
            (from u in _Recipes.Units
             from s in u.SubSystems
             from f in s.Fovs
             select new FovInfo(new SubSysInfo(u.UnitId, s.SubSysName), f.FovId, f.FovName)).ToList();

        public static CalRecipe GetCalRecipe(SubSysInfo subSysInfo) => FindSubSys(subSysInfo)?.CalRecipe;

        public static CoordConvRecipe GetCoordConvRecipe(SubSysInfo subSysInfo) => FindSubSys(subSysInfo)?.CoordConvRecipe;

        public static FovRecipe GetFovRecipe(FovInfo fovInfo) =>
            FindSubSys(fovInfo.ToSubSysInfo())?.Fovs.FirstOrDefault(f => f.FovId == fovInfo.FovId)?.FovRecipe;

        public static CamRecipe GetCamRecipe(FovInfo fovInfo) => GetFovRecipe(fovInfo)?.CamRecipe;

        private static SubSysData FindSubSys(SubSysInfo subSysInfo) =>
            _Recipes.Units.Where(u => u.UnitId == subSysInfo.UnitId)
                          .SelectMany(u => u.SubSystems)
                          .FirstOrDefault(s => s.SubSysName == subSysInfo.SubSysName);
    }
}
