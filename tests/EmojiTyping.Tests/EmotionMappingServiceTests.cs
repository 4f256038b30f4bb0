using EmojiTyping.Core.Services;
using Xunit;
using Mapper = EmojiTyping.Core.Services.EmotionMappingService.EmotionMapper;
using Emotion = EmojiTyping.Core.Services.EmotionMappingService.EmotionType;

namespace EmojiTyping.Tests
{
    /// <summary>
    /// The mapper's settings are static and shared by every test, so each test starts from a reset
    /// config with detection switched on.
    /// </summary>
    public class EmotionMappingServiceTests : IDisposable
    {
        public EmotionMappingServiceTests()
        {
            AppFolder.ResetConfig();
            var config = new AppConfigService();
            config.SetEmotionDetectionEnabled(true);
            Mapper.UpdateSettings(config);
        }

        /// <summary>
        /// Detection is switched off again so the static state does not carry into later tests.
        /// </summary>
        public void Dispose() => Mapper.Enabled = false;

        [Fact]
        public void PinyinGivesItsEmotionWhichThenCoolsDown()
        {
            Mapper.CooldownSeconds = 60;
            var emotion = Mapper.GetEmotionFromPinyin("KaiXin");
            Assert.Equal(Emotion.Happy, emotion);
            Assert.Equal("😊", EmotionEmojiSystem.GetEmoji(emotion));

            Assert.False(Mapper.IsInCooldown(Emotion.Sad));
            Mapper.RecordTrigger(Emotion.Sad);
            Assert.True(Mapper.IsInCooldown(Emotion.Sad));

            // Setting the cooldown to zero makes an already recorded trigger stop counting,
            // without clearing the record.
            Mapper.CooldownSeconds = 0;
            Assert.False(Mapper.IsInCooldown(Emotion.Sad));
        }

        [Fact]
        public void ShortInputMatchesOnlyExactlyAndLongerInputByPrefix()
        {
            Assert.Equal(Emotion.Surprised, Mapper.GetEmotionFromPinyin("wa"));
            // "ka" is too short for prefix matching, so it does not reach "kaixin". "kaixinle" is
            // longer than any key, so prefix matching cannot find it and fuzzy matching is off.
            Assert.Equal(Emotion.Neutral, Mapper.GetEmotionFromPinyin("ka"));
            Assert.Equal(Emotion.Happy, Mapper.GetEmotionFromPinyin("kaix"));
            Assert.Equal(Emotion.Neutral, Mapper.GetEmotionFromPinyin("kaixinle"));

            // The flag is static, so the finally block restores it even when the assert fails.
            Mapper.UseExactMatchOnly = true;
            try
            {
                Assert.Equal(Emotion.Neutral, Mapper.GetEmotionFromPinyin("kaix"));
            }
            finally
            {
                Mapper.UseExactMatchOnly = false;
            }
        }

        [Fact]
        public void FuzzyMatchTakesTheLongestKeyInsideTheInput()
        {
            Mapper.EnableFuzzyMatch = true;
            try
            {
                // With fuzzy matching, a key found inside the input counts.
                Assert.Equal(Emotion.Sad, Mapper.GetEmotionFromPinyin("shangxinle"));
            }
            finally
            {
                Mapper.EnableFuzzyMatch = false;
            }
        }

        [Fact]
        public void DisabledDetectionFindsNothingAndKeepsEveryEmotionCooling()
        {
            Mapper.Enabled = false;

            Assert.Equal(Emotion.Neutral, Mapper.GetEmotionFromPinyin("kaixin"));
            // While detection is disabled, every emotion reports a cooldown, so nothing can
            // trigger.
            Assert.True(Mapper.IsInCooldown(Emotion.Angry));
        }

        [Fact]
        public void PinyinDetectorAcceptsSyllablesAndRejectsOtherLetters()
        {
            Assert.True(SmartPinyinSegmenter.PinyinDetector.IsLikelyPinyin("kaixin"));
            Assert.False(SmartPinyinSegmenter.PinyinDetector.IsLikelyPinyin("xyzq"));
        }
    }
}
