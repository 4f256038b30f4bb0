/*
 * Models one wind gust in space and time. The gust starts at StartPositionRatio, a fraction of the
 * screen width, and reaches farther positions later: the delay is the distance times the primary
 * screen width divided by PropagationSpeed. Over Duration its strength follows a half sine, and
 * just outside the covered span it fades to zero within a 0.1 margin. WindManager sums GetForceAt
 * over many such events to get the total wind.
 */
using System;

namespace EmojiTyping.Core.Effects
{

    public class WindEvent
    {
        public double StartTime { get; set; }
        
        public double Duration { get; set; }
        
        public double DirectionAngle { get; set; }

        public double Strength { get; set; }
        
        public double PropagationSpeed { get; set; }
        
        public double StartPositionRatio { get; set; }
        
        public double CoverageRatio { get; set; }
        
        public double DepthComponent { get; set; }

        /// <summary>
        /// Returns zero for all three components whenever the position lies outside the gust in
        /// time or space. Otherwise it splits the current strength by DirectionAngle, given in
        /// degrees.
        /// </summary>
        public (double windX, double windY, double depthForce) GetForceAt(double globalTime, double positionRatio)
        {
            double elapsedTime = globalTime - StartTime;

            // Cheap early exit before reading screen metrics. Only a gust that has not started is
            // cut here; the propagation delay has no fixed bound, so the end is checked below.
            if (elapsedTime < -0.5)
                return (0, 0, 0);
            
            double distance = Math.Abs(positionRatio - StartPositionRatio);
            
            double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;

            // Example: a distance of 0.5 on a 1920-pixel screen at speed 960 gives a one-second
            // delay. That spot then feels the gust from StartTime+1 to StartTime+1+Duration.
            double propagationDelay = distance * screenWidth / PropagationSpeed;
            
            double effectiveTime = elapsedTime - propagationDelay;

            if (effectiveTime < 0 || effectiveTime > Duration)
                return (0, 0, 0);

            // Min and Max keep the span ordered even if CoverageRatio is negative. The span may
            // pass 1.0: a start of 0.8 with coverage 0.7 covers 0.8 to 1.5.
            double minPos = Math.Min(StartPositionRatio, StartPositionRatio + CoverageRatio);
            double maxPos = Math.Max(StartPositionRatio, StartPositionRatio + CoverageRatio);
            
            if (positionRatio < minPos - 0.1 || positionRatio > maxPos + 0.1)
                return (0, 0, 0);

            // The envelope is 0 at the start, reaches 1 at Duration/2 and returns to 0 at the end.
            // At a quarter of Duration it is sin(π/4) ≈ 0.71.
            double envelope = Math.Sin((effectiveTime / Duration) * Math.PI);

            double fadeEdge = 1.0;
            if (positionRatio < minPos)
            {
                // Fades linearly across the 0.1 margin: a point 0.05 outside the edge gets 0.5.
                fadeEdge = 1.0 - (minPos - positionRatio) / 0.1;
            }
            else if (positionRatio > maxPos)
            {
                fadeEdge = 1.0 - (positionRatio - maxPos) / 0.1;
            }
            fadeEdge = Math.Max(0, fadeEdge);

            double currentStrength = Strength * envelope * fadeEdge;

            double angleRad = DirectionAngle * Math.PI / 180.0;
            double windX = currentStrength * Math.Cos(angleRad);
            // The vertical part is cut to 30 percent. At angle 90 and strength 200, with full
            // envelope and no fade, windX ≈ 0 and windY = 60.
            double windY = currentStrength * Math.Sin(angleRad) * 0.3;

            // currentStrength / Strength equals envelope * fadeEdge. The depth force is therefore
            // DepthComponent times (envelope * fadeEdge) squared, independent of Strength.
            double depthForce = DepthComponent * currentStrength / Strength * envelope * fadeEdge;

            return (windX, windY, depthForce);
        }
        
        /// <summary>
        /// Copies all eight properties into a new event. Callers can change the copy without
        /// affecting the event it came from.
        /// </summary>
        public WindEvent Clone()
        {
            return new WindEvent
            {
                StartTime = StartTime,
                Duration = Duration,
                DirectionAngle = DirectionAngle,
                Strength = Strength,
                PropagationSpeed = PropagationSpeed,
                StartPositionRatio = StartPositionRatio,
                CoverageRatio = CoverageRatio,
                DepthComponent = DepthComponent
            };
        }
    }
    /// <summary>
    /// Two effect categories. Normal is first, so it is the default (zero) value.
    /// </summary>
    public enum EffectCategory
    {
        Normal,
        Special
    }
}
