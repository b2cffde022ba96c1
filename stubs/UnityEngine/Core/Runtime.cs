// Stand-in for UnityEngine.Time, Application, Debug and LayerMask (the Unity engine is not rebuilt here):
// time advanced by EngineLoop.Frame, the console log with Application.logMessageReceived, and layer names
// from the project's settings file (ProjectSettings/Layers.txt, shipped with the main code).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// This is a fixed value, false. Unity gives true when it runs with -batchmode.
        /// </summary>
        public static bool isBatchMode => false;

        internal static void Write(LogType type, string message, string stackTrace)
        {
            var writer = type == LogType.Log ? Console.Out : Console.Error;
            writer.WriteLine(type == LogType.Log ? message : $"{type}: {message}");
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }

    public static class Debug
    {
        private static string Text(object message, Object context) => context is null ? $"{message}" : $"{message} ({context.name})";

        public static void Log(object message) => Application.Write(LogType.Log, $"{message}", "");
        public static void Log(object message, Object context) => Application.Write(LogType.Log, Text(message, context), "");
        public static void LogWarning(object message) => Application.Write(LogType.Warning, $"{message}", "");
        public static void LogWarning(object message, Object context) => Application.Write(LogType.Warning, Text(message, context), "");
        public static void LogError(object message) => Application.Write(LogType.Error, $"{message}", "");
        public static void LogError(object message, Object context) => Application.Write(LogType.Error, Text(message, context), "");
        public static void LogException(Exception exception, Object context) => Application.Write(LogType.Exception, Text($"{exception.GetType().Name}: {exception.Message}", context), exception.StackTrace ?? "");
    }

    public struct LayerMask
    {
        private static Dictionary<string, int> _layers;

        /// <summary>The engine's built-in layers and the project's own from ProjectSettings/Layers.txt
        /// ("index: name" lines); an unknown name gives -1.</summary>
        public static int NameToLayer(string layerName) => layerName != null && Layers.TryGetValue(layerName, out var layer) ? layer : -1;

        private static Dictionary<string, int> Layers
        {
            get
            {
                if (_layers != null) return _layers;
                _layers = new Dictionary<string, int> { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5 };
                var path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "Layers.txt");
                if (!File.Exists(path)) return _layers;
                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = line.Split(':', 2);
                    if (line.StartsWith("#") || parts.Length < 2 || !int.TryParse(parts[0], out var index)) continue;
                    _layers[parts[1].Trim()] = index;
                }
                return _layers;
            }
        }
    }
}
