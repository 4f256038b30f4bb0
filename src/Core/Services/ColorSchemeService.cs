using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EmojiTyping.Models;

namespace EmojiTyping.Core.Services
{
    /// <summary>
    /// 自定义配色方案服务（单例），方案保存在 Config/custom_color_schemes.json
    /// </summary>
    public class ColorSchemeService
    {
        private static ColorSchemeService? _instance;
        private static readonly object _lock = new object();

        private readonly string _configPath;
        private List<CustomColorScheme> _schemes = new List<CustomColorScheme>();
        private bool _saveBlocked; // 配置读取失败且无法另存副本时为 true，本次不再写入，免得覆盖用户的方案

        public static ColorSchemeService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ColorSchemeService();
                        }
                    }
                }
                return _instance;
            }
        }

        private ColorSchemeService()
        {
            string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            Directory.CreateDirectory(configDir);
            _configPath = Path.Combine(configDir, "custom_color_schemes.json");
            LoadConfig();
        }

        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    _schemes = JsonSerializer.Deserialize<List<CustomColorScheme>>(File.ReadAllText(_configPath))
                               ?? new List<CustomColorScheme>();
                }
            }
            catch
            {
                // 配置损坏时从空列表开始，原文件先另存为 .bak，免得下次保存把用户的方案覆盖掉
                _schemes = new List<CustomColorScheme>();
                try { File.Copy(_configPath, _configPath + ".bak", true); }
                catch { _saveBlocked = true; }
            }
        }

        private void SaveConfig()
        {
            if (_saveBlocked) return;
            try
            {
                File.WriteAllText(_configPath, JsonSerializer.Serialize(_schemes, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // 忽略保存错误
            }
        }

        public List<CustomColorScheme> GetAllSchemes() => _schemes.ToList();

        public CustomColorScheme? GetSchemeById(string? id) => _schemes.FirstOrDefault(s => s.Id == id);

        public void AddScheme(CustomColorScheme scheme)
        {
            _schemes.Add(scheme);
            SaveConfig();
        }

        public void UpdateScheme(CustomColorScheme scheme)
        {
            int index = _schemes.FindIndex(s => s.Id == scheme.Id);
            if (index < 0) return;
            _schemes[index] = scheme;
            SaveConfig();
        }

        public void DeleteScheme(string id)
        {
            if (_schemes.RemoveAll(s => s.Id == id) > 0)
            {
                SaveConfig();
            }
        }
    }
}
