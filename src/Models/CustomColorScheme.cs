/*
 * Holds a named list of hex color strings with a GUID identity, and raises change notifications
 * when any of its three properties is reassigned. It also checks whether the scheme has a usable
 * size, picks a random color and copies itself. The random pick and the copy do not check validity
 * first. Changing the contents of the Colors list, as opposed to replacing the list, raises no
 * notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EmojiTyping.Models
{
    /// <summary>
    /// 自定义配色方案模型
    /// 用于存储用户自定义的Emoji打字颜色配色方案
    /// </summary>
    public class CustomColorScheme : INotifyPropertyChanged
    {
        private string _id;
        private string _name;
        private List<string> _colors;

        /// <summary>
        /// 配色方案唯一标识
        /// </summary>
        public string Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 配色方案名称
        /// </summary>
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 配色方案包含的颜色列表 (Hex格式，如 "#FF0000")
        /// </summary>
        public List<string> Colors
        {
            get => _colors;
            set { _colors = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CustomColorScheme()
        {
            // A fresh GUID string means that two schemes built this way never share an Id, even
            // though both start with the same default name and an empty list.
            _id = System.Guid.NewGuid().ToString();
            _name = "自定义配色方案";
            _colors = new List<string>();
        }

        /// <summary>
        /// 验证配色方案是否有效
        /// </summary>
        /// <returns>是否有效</returns>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return false;

            // Both bounds are inclusive: 2 and 20 colors pass, while 1 or 21 colors fail.
            if (Colors == null || Colors.Count < 2 || Colors.Count > 20)
                return false;

            // 验证每种颜色都不为空
            return Colors.All(c => !string.IsNullOrWhiteSpace(c));
        }

        /// <summary>
        /// 获取随机颜色
        /// </summary>
        /// <returns>随机颜色的Hex字符串</returns>
        public string GetRandomColor()
        {
            if (Colors == null || Colors.Count == 0)
                return "#FF000000"; // 默认黑色

            // Each call builds its own Random and picks an index from 0 to Count-1; with three
            // colors, Next(3) yields 0, 1 or 2.
            var random = new System.Random();
            return Colors[random.Next(Colors.Count)];
        }

        /// <summary>
        /// 复制配色方案
        /// </summary>
        /// <param name="keepId">是否保留ID</param>
        /// <returns>复制的配色方案</returns>
        public CustomColorScheme Clone(bool keepId = false)
        {
            // Without keepId the copy gets a new GUID and " 副本" is appended to its name, so "A"
            // becomes "A 副本". The color list is a new list holding the same strings, so adding or
            // removing colors on the copy leaves the source unchanged.
            return new CustomColorScheme
            {
                Id = keepId ? Id : System.Guid.NewGuid().ToString(),
                Name = keepId ? Name : Name + " 副本",
                Colors = new List<string>(Colors)
            };
        }

        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns>字符串表示</returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// CallerMemberName fills the name, so each setter reports its own property name without
        /// passing it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
