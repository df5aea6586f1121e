// Plain stand-in of the host game: only the library, engine, text and module types that src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TaleWorlds.Library
{
    public struct Color
    {
        public uint Value;

        public static Color FromUint(uint value) => new Color { Value = value };

        public static Color ConvertStringToColor(string color) => FromUint(Convert.ToUInt32(color.TrimStart('#'), 16));
    }

    public static class BasePath
    {
        // The game folder: where the running program lies.
        public static string Name => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/";
    }

    public class InformationMessage
    {
        /// <summary>
        /// The color is dropped here; the game's message keeps it and is shown in it.
        /// </summary>
        public InformationMessage(string information, Color color)
        {
            Information = information;
        }

        public string Information { get; }
    }

    public static class InformationManager
    {
        // The game's message log.
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }

    public static class MathF
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Pow(float x, float y) => (float)Math.Pow(x, y);

        public static float Sqrt(float x) => (float)Math.Sqrt(x);

        public static float Log(float x) => (float)Math.Log(x);

        public static int Round(float f) => (int)Math.Round(f);

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    public static class MBMath
    {
        public static float ClampFloat(float value, float min, float max) => MathF.Clamp(value, min, max);

        public static int ClampInt(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public static class RandomExtensions
    {
        public static float NextFloat(this Random random) => (float)random.NextDouble();
    }

    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float Length => MathF.Sqrt(x * x + y * y);

        public static float DotProduct(Vec2 v1, Vec2 v2) => v1.x * v2.x + v1.y * v2.y;

        // Makes this a unit vector and returns the length it had.
        public float Normalize()
        {
            float length = Length;
            if (length > 0f)
            {
                x /= length;
                y /= length;
            }
            return length;
        }

        public Vec3 ToVec3() => new Vec3(x, y, 0f);

        public static Vec2 operator -(Vec2 v1, Vec2 v2) => new Vec2(v1.x - v2.x, v1.y - v2.y);

        public static Vec2 operator *(Vec2 v, float f) => new Vec2(v.x * f, v.y * f);
    }

    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec2 AsVec2 => new Vec2(x, y);

        public float Length => MathF.Sqrt(x * x + y * y + z * z);

        public static Vec3 operator -(Vec3 v1, Vec3 v2) => new Vec3(v1.x - v2.x, v1.y - v2.y, v1.z - v2.z);
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;

        public TextObject(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }
}

namespace TaleWorlds.Engine
{
    public class GameEntity
    {
    }
}

namespace TaleWorlds.ModuleManager
{
    public class SubModuleInfo
    {
        public string DLLName { get; set; }

        public string SubModuleClassType { get; set; }
    }

    // A module's manifest, Modules/<Id>/SubModule.xml.
    public class ModuleInfo
    {
        public string Version { get; private set; }

        public List<SubModuleInfo> SubModules { get; } = new List<SubModuleInfo>();

        public void LoadWithFullPath(string fullPath)
        {
            XmlDocument document = new XmlDocument();
            // Reads only the version and each sub module's DLL name and class type; the game's
            // ModuleInfo reads more of the manifest, such as the module's id, name and
            // dependencies.
            document.Load(Path.Combine(fullPath, "SubModule.xml"));
            XmlNode module = document.SelectSingleNode("Module");
            Version = module.SelectSingleNode("Version/@value").Value;
            foreach (XmlNode subModule in module.SelectNodes("SubModules/SubModule"))
            {
                SubModules.Add(new SubModuleInfo
                {
                    DLLName = subModule.SelectSingleNode("DLLName/@value").Value,
                    SubModuleClassType = subModule.SelectSingleNode("SubModuleClassType/@value").Value
                });
            }
        }
    }
}
