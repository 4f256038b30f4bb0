/*
 * Keeps one process-wide pool of EmojiEffect objects in a ConcurrentBag, prefilled with 20 when it
 * is first used. Rent takes an object from the bag and resets it, or creates a new one when the
 * bag is empty. Return puts the object back only while the bag holds fewer than 100, and drops it
 * otherwise. The rent, return and creation counters are updated with Interlocked and read back as
 * a PoolStatistics snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EmojiTyping.Core.Effects
{
    /// <summary>
    /// Emoji特效对象池，用于重用EmojiEffect对象，避免频繁创建和回收
    /// </summary>
    public class EmojiEffectPool
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor once, even when the first accesses
        /// race. That also means the 20-object prefill happens once.
        /// </summary>
        private static readonly Lazy<EmojiEffectPool> _instance = new Lazy<EmojiEffectPool>(() => new EmojiEffectPool());
        public static EmojiEffectPool Instance => _instance.Value;
        
        // 对象池参数
        private const int INITIAL_POOL_SIZE = 20;
        private const int MAX_POOL_SIZE = 100;
        /// <summary>
        /// Return calls LogPoolStatistics on every 150th counted return, for example returns 150
        /// and 300.
        /// </summary>
        private const int CLEANUP_THRESHOLD = 150;
        
        private readonly ConcurrentBag<EmojiEffect> _pool;
        private int _createdCount = 0;
        private int _rentCount = 0;
        private int _returnCount = 0;
        
        private EmojiEffectPool()
        {
            _pool = new ConcurrentBag<EmojiEffect>();
            
            // 预创建初始数量的对象
            for (int i = 0; i < INITIAL_POOL_SIZE; i++)
            {
                _pool.Add(CreateNewEffect());
            }
        }
        
        /// <summary>
        /// 从池中租用一个EmojiEffect对象
        /// </summary>
        public EmojiEffect Rent()
        {
            try
            {
                // The rent is counted before the take is tried, so it counts whether the object
                // comes from the bag or is newly created.
                Interlocked.Increment(ref _rentCount);
                
                // 尝试从池中获取可用对象
                if (_pool.TryTake(out var effect))
                {
                    // 重置对象状态
                    ResetEffect(effect);
                    return effect;
                }
                
                // 池中没有可用对象，创建新对象
                return CreateNewEffect();
            }
            catch (Exception)
            {
                // 发生异常时创建新对象作为备用
                return CreateNewEffect();
            }
        }
        
        /// <summary>
        /// 将EmojiEffect对象返回到池中
        /// </summary>
        public void Return(EmojiEffect effect)
        {
            try
            {
                if (effect == null) return;
                
                // The value Increment returns is this call's own count. Using it keeps the modulo
                // check from seeing a later value raised by another thread.
                int returnCount = Interlocked.Increment(ref _returnCount);
                
                // 检查池的大小，避免无限增长
                if (_pool.Count < MAX_POOL_SIZE)
                {
                    // Returned objects keep their previous field values, including their Emoji and
                    // EmojiItem references, while they sit in the bag. They are only cleared by
                    // ResetEffect on the next Rent.
                    _pool.Add(effect);
                }
                
                // 定期统计
                if (returnCount % CLEANUP_THRESHOLD == 0)
                {
                    LogPoolStatistics();
                }
            }
            catch (Exception)
            {
                // 发生异常时不保存对象，让垃圾回收器处理
            }
        }
        
        /// <summary>
        /// 获取池的统计信息
        /// </summary>
        public PoolStatistics GetStatistics()
        {
            return new PoolStatistics
            {
                PoolSize = _pool.Count,
                CreatedCount = _createdCount,
                RentCount = _rentCount,
                ReturnCount = _returnCount,
                MaxPoolSize = MAX_POOL_SIZE
            };
        }
        
        /// <summary>
        /// 清理池中的所有对象
        /// </summary>
        public void Clear()
        {
            try
            {
                // TryTake is repeated until it fails, which empties the bag without refilling it.
                // Later Rents create new objects until returns fill it again.
                while (_pool.TryTake(out _))
                {
                    // 简单清空，让GC处理
                }
                
                // 重置计数器
                _createdCount = 0;
                // The counters restart from zero together with _createdCount. Afterwards they no
                // longer include the prefilled objects or the effects still rented out.
                _rentCount = 0;
                _returnCount = 0;
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 创建新的EmojiEffect对象
        /// </summary>
        private EmojiEffect CreateNewEffect()
        {
            Interlocked.Increment(ref _createdCount);
            return new EmojiEffect();
        }
        
        /// <summary>
        /// 重置EmojiEffect对象的状态
        /// </summary>
        private void ResetEffect(EmojiEffect effect)
        {
            try
            {
                effect.Emoji = null;
                effect.EmojiItem = null;
                effect.Position = new System.Windows.Point(0, 0);
                effect.Size = 0;
                effect.Color = System.Windows.Media.Colors.White;
                effect.Type = EmojiEffect.EffectType.Pop;
                effect.Duration = 0;
                // Type is set to Pop, but Params gets the plain class defaults rather than
                // GetDefault(Pop). For example, ScaleRange becomes (0.8, 1.5), not Pop's (0.0,
                // 1.5).
                effect.Params = new EffectParams(); // 创建新的参数对象
                effect.FontSizeMin = 16;
                effect.FontSizeMax = 32;
                effect.ImageSizeMin = 32;
                effect.ImageSizeMax = 80;
            }
            catch (Exception)
            {
                // 发生异常时不影响对象的正常使用
            }
        }
        
        /// <summary>
        /// 收集池的统计信息
        /// </summary>
        private void LogPoolStatistics()
        {
            // The snapshot is built and thrown away, so this call records nothing.
            GetStatistics();
        }
        
        /// <summary>
        /// 池统计信息类
        /// </summary>
        public class PoolStatistics
        {
            public int PoolSize { get; set; }
            public int CreatedCount { get; set; }
            public int RentCount { get; set; }
            public int ReturnCount { get; set; }
            public int MaxPoolSize { get; set; }
        }
    }
}
