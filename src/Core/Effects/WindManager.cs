/*
 * Keeps one shared timeline of random wind gusts and answers queries against it. The timeline is
 * generated ahead of need: GenerateWindEventsUntil steps forward 1 to 7 seconds at a time and adds
 * a gust at each step with probability 0.382. GetWindForce sums the force of every stored gust at
 * a given position and time. GetWindEventsForPeriod returns copies of the gusts near a time
 * window, and CleanupOldEvents drops finished gusts. All three work under one lock, so callers on
 * any thread see the same gusts for the same times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EmojiTyping.Core.Effects
{

    public class WindManager
    {
        private static WindManager _instance;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Double-checked locking creates the single instance at most once. Later reads skip the
        /// lock.
        /// </summary>
        public static WindManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new WindManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// A single Random is shared by both helpers. Every draw takes _randomLock because
        /// System.Random is not thread-safe.
        /// </summary>
        private static readonly Random _staticRandom = new Random();
        private static readonly object _randomLock = new object();
        
        private static double GetThreadSafeRandom()
        {
            lock (_randomLock)
            {
                return _staticRandom.NextDouble();
            }
        }
        
        private static int GetThreadSafeRandom(int maxValue)
        {
            lock (_randomLock)
            {
                return _staticRandom.Next(maxValue);
            }
        }

        private readonly List<WindEvent> _windEvents = new List<WindEvent>();
        private readonly object _lock = new object();
        /// <summary>
        /// Static, so it is set when the type is first used. GetGlobalTime counts seconds from this
        /// moment using the local clock.
        /// </summary>
        private static DateTime _appStartTime = DateTime.Now;
        /// <summary>
        /// Marks the end of the generated timeline in seconds. It only moves forward, including
        /// when events are cleaned up.
        /// </summary>
        private double _lastGeneratedTime = 0;

        private WindManager()
        {

            // Pre-fills the first 30 seconds so early queries find gusts without extending the
            // list.
            GenerateWindEventsUntil(30.0);
        }

        private void GenerateWindEventsUntil(double untilTime)
        {
            while (_lastGeneratedTime < untilTime)
            {

                // Example: draws of 0.5 then 0.2 advance 4 seconds and add a gust there, since 0.2
                // < 0.382. The mean step is 4 seconds, so a gust appears about every 4 / 0.382 ≈
                // 10.5 seconds.
                double interval = 1.0 + GetThreadSafeRandom() * 6.0;
                _lastGeneratedTime += interval;
                
                if (GetThreadSafeRandom() < 0.382)
                {
                    _windEvents.Add(CreateRandomWindEvent(_lastGeneratedTime));
                }
            }
        }

        private WindEvent CreateRandomWindEvent(double startTime)
        {

            // Picks one of eight directions 45 degrees apart, then jitters it by up to ±15
            // degrees.
            double[] directions = { 0, 45, 90, 135, 180, 225, 270, 315 };
            double directionAngle = directions[GetThreadSafeRandom(directions.Length)];
            
            directionAngle += (GetThreadSafeRandom() - 0.5) * 30;

            // The base strength is 150 to 400. With probability 0.3 it is multiplied by 1.8 to
            // 2.5, so it can reach 1000.
            double strength = 150 + GetThreadSafeRandom() * 250;
            if (GetThreadSafeRandom() < 0.3)
            {
                strength *= 1.8 + GetThreadSafeRandom() * 0.7;
            }

            // Base strength never falls below 150 and exceeds it unless the draw is exactly 0. So
            // nearly every gust takes the fast 800–2000 branch, and the 200–500 branch is used
            // only at exactly 150.
            double propagationSpeed = strength > 150 ? 
                (800 + GetThreadSafeRandom() * 1200) :
                (200 + GetThreadSafeRandom() * 300);

            // The gust starts anywhere across the width, covers 0.3 to 1.0 of it, lasts 0.8 to 3.0
            // seconds and has a depth component from -0.3 to 0.3.
            double startPosition = GetThreadSafeRandom();
            
            double coverage = 0.3 + GetThreadSafeRandom() * 0.7;
            
            double duration = 0.8 + GetThreadSafeRandom() * 2.2;
            
            double depthComponent = (GetThreadSafeRandom() - 0.5) * 0.6;

            return new WindEvent
            {
                StartTime = startTime,
                Duration = duration,
                DirectionAngle = directionAngle,
                Strength = strength,
                PropagationSpeed = propagationSpeed,
                StartPositionRatio = startPosition,
                CoverageRatio = coverage,
                DepthComponent = depthComponent
            };
        }

        /// <summary>
        /// Sums every stored gust's force at this position and time, so overlapping gusts add
        /// together. Gusts that have not started or are out of range contribute zero.
        /// </summary>
        public (double windX, double windY, double depthForce) GetWindForce(double positionRatio, double timeOffset, double leafStartTime)
        {
            lock (_lock)
            {
                double globalTime = leafStartTime + timeOffset;

                // When the queried time comes within 5 seconds of the generated end, the timeline
                // is first extended to 30 seconds past it.
                if (globalTime + 5 > _lastGeneratedTime)
                {
                    GenerateWindEventsUntil(globalTime + 30);
                }

                double totalWindX = 0;
                double totalWindY = 0;
                double totalDepthForce = 0;

                foreach (var windEvent in _windEvents)
                {
                    var (wx, wy, df) = windEvent.GetForceAt(globalTime, positionRatio);
                    totalWindX += wx;
                    totalWindY += wy;
                    totalDepthForce += df;
                }

                return (totalWindX, totalWindY, totalDepthForce);
            }
        }

        /// <summary>
        /// Seconds elapsed since the static start time. It shares a scale with the StartTime
        /// values, which are also seconds.
        /// </summary>
        public static double GetGlobalTime()
        {
            return (DateTime.Now - _appStartTime).TotalSeconds;
        }

        /// <summary>
        /// Extends the timeline to 10 seconds past the window end if needed. It returns clones, so
        /// changes made by callers never reach the shared list.
        /// </summary>
        public List<WindEvent> GetWindEventsForPeriod(double startTime, double duration)
        {
            lock (_lock)
            {
                double endTime = startTime + duration;
                
                if (endTime > _lastGeneratedTime)
                {
                    GenerateWindEventsUntil(endTime + 10);
                }
                
                // Before the window the margin is the wave front's longest delay, one screen width
                // at the gust's speed, so gusts whose delayed front still reaches into the window
                // are kept; after it a 2-second margin is spare.
                return _windEvents
                    .Where(w => w.StartTime + w.Duration + SystemParameters.PrimaryScreenWidth / w.PropagationSpeed >= startTime && w.StartTime <= endTime + 2)
                    .Select(w => w.Clone())
                    .ToList();
            }
        }

        /// <summary>
        /// Removes gusts that ended more than 5 seconds before beforeTime: one starting at 20 and
        /// lasting 2 goes once beforeTime passes 27. Removed gusts are never regenerated, because
        /// _lastGeneratedTime does not move back.
        /// </summary>
        public void CleanupOldEvents(double beforeTime)
        {
            lock (_lock)
            {
                _windEvents.RemoveAll(w => w.StartTime + w.Duration + 5 < beforeTime);
            }
        }
    }
}
