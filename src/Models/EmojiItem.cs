/*
 * Models one piece of rich emoji output: a text, an image with its path, name, format and size, or
 * a group of nested items. Factory methods build each kind, and CreateImage derives a size level
 * from the given dimensions. Clone copies the item and, recursively, its children. Children,
 * IsComposite and DisplayText carry JsonIgnore, so System.Text.Json serialization keeps only the
 * flat fields and drops any nesting.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EmojiTyping.Models
{
    /// <summary>
    /// 表情项类型。富文本项，可以是文本或图片。
    /// </summary>
    public enum EmojiItemType
    {
        Text,
        Image
    }

    /// <summary>
    /// 表情复合项模型 - 表示复杂表情输出中的一个组件，支持文本或图片，以及其可能包含的子项（嵌套）。
    /// </summary>
    public class EmojiItem
    {
        public EmojiItemType Type { get; set; } = EmojiItemType.Text;
        
        // For Text Type
        public string Text { get; set; } = "";
        
        // For Image Type
        public string ImagePath { get; set; } = "";
        public string ImageName { get; set; } = "";
        public string ImageFormat { get; set; } = "";  // gif, png, jpg, jpeg, bmp
        public bool IsBuiltInImage { get; set; } = false;
        
        // 自定义尺寸 (仅对自定义图片有效，内置图片忽略)
        public double ImageWidth { get; set; } = 0;   // 0表示自动
        /// <summary>
        /// A zero in either dimension also makes CreateImage skip its size-level choice and keep
        /// Medium.
        /// </summary>
        public double ImageHeight { get; set; } = 0;  // 0表示自动
        public ImageSizeLevel SizeLevel { get; set; } = ImageSizeLevel.Medium;  // 图片尺寸档次
        
        // 如果包含了额外的嵌套设定，把这组结合作为一个复合项
        [JsonIgnore]
        public List<EmojiItem>? Children { get; set; } = null;

        /// <summary>
        /// 是否为包含子项的复合项
        /// </summary>
        [JsonIgnore]
        public bool IsComposite => Children != null && Children.Count > 0;
        
        // Factory methods
        public static EmojiItem CreateText(string text) => 
            new EmojiItem { Type = EmojiItemType.Text, Text = text };
            
        /// <summary>
        /// The level stays Medium unless both width and height are positive; the larger side then
        /// decides. Under 100 gives Small, over 300 gives Large, and 100 through 300 inclusive
        /// stays Medium. For example, 80×120 uses 120 and stays Medium, while 400×50 uses 400 and
        /// becomes Large.
        /// </summary>
        public static EmojiItem CreateImage(string imagePath, string imageName, string imageFormat, 
            bool isBuiltIn = false, double width = 0, double height = 0)
        {
            // 根据尺寸自动确定档次
            var sizeLevel = ImageSizeLevel.Medium;
            if (width > 0 && height > 0)
            {
                double maxSize = Math.Max(width, height);
                if (maxSize < 100) sizeLevel = ImageSizeLevel.Small;
                else if (maxSize > 300) sizeLevel = ImageSizeLevel.Large;
            }
            
            return new EmojiItem 
            { 
                Type = EmojiItemType.Image, 
                ImagePath = imagePath, 
                ImageName = imageName, 
                ImageFormat = imageFormat,
                IsBuiltInImage = isBuiltIn,
                ImageWidth = width,
                ImageHeight = height,
                SizeLevel = sizeLevel
            };
        }
        
        /// <summary>
        /// A composite is typed as Text and keeps the default empty Text, so code that checks only
        /// Type sees an empty text item. IsComposite is what tells it apart, and a null or empty
        /// list gives a plain, non-composite item.
        /// </summary>
        public static EmojiItem CreateComposite(List<EmojiItem> children) =>
            new EmojiItem { Type = EmojiItemType.Text, Children = children }; // A composite usually essentially acts as a text item group
        
        /// <summary>
        /// 克隆表情项
        /// </summary>
        public EmojiItem Clone()
        {
            // Children are cloned too, so cloning a composite yields a composite item.
            return new EmojiItem
            {
                Type = this.Type,
                Text = this.Text,
                ImagePath = this.ImagePath,
                ImageName = this.ImageName,
                ImageFormat = this.ImageFormat,
                IsBuiltInImage = this.IsBuiltInImage,
                ImageWidth = this.ImageWidth,
                ImageHeight = this.ImageHeight,
                SizeLevel = this.SizeLevel,
                Children = this.Children?.ConvertAll(child => child.Clone())
            };
        }

        /// <summary>
        /// 返回用于显示或提示的文本
        /// </summary>
        [JsonIgnore]
        public string DisplayText => Type == EmojiItemType.Text ? Text : $"[{ImageName}]";
        
        public override string ToString()
        {
            // A composite has Type Text, so it prints "Text: " followed by its own Text, which
            // defaults to empty, and nothing from its children.
            return Type == EmojiItemType.Text ? $"Text: {Text}" : $"Image: {ImageName} ({ImageFormat})";
        }
    }
}
