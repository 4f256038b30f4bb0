// Stand-in for the nkast.Aether.Physics2D package, which NuGet does not serve here.
// Written from its only caller, src/Core/Effects/PhysicsPileManager.cs, and holding only the
// members it uses. It is a plain stand-in, not the engine: every body is an axis-aligned rectangle.
// Step applies gravity and damping, moves the bodies, then pushes overlapping ones apart with
// restitution and friction, so launched bodies fall, bounce a little and come to rest on the static
// rectangles and on one another. Rotation is only carried for drawing: a body that rests on
// another stops spinning and turns to lie on its nearest side.
using System;
using System.Collections.Generic;
using nkast.Aether.Physics2D.Common;

namespace nkast.Aether.Physics2D.Common
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float LengthSquared() => X * X + Y * Y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
    }
}

namespace nkast.Aether.Physics2D.Dynamics
{
    public enum BodyType
    {
        Static,
        Dynamic
    }

    public class Fixture
    {
        public float Friction { get; set; } = 0.2f;
        public float Restitution { get; set; }
    }

    public class Body
    {
        internal readonly float HalfWidth;
        internal readonly float HalfHeight;
        internal readonly float InverseMass;
        private readonly float _inertia;

        internal Body(float width, float height, float density, Vector2 position, float rotation, BodyType bodyType)
        {
            HalfWidth = width / 2f;
            HalfHeight = height / 2f;
            Position = position;
            Rotation = rotation;
            if (bodyType == BodyType.Dynamic)
            {
                Mass = density * width * height;
                InverseMass = 1f / Mass;
                _inertia = Mass * (width * width + height * height) / 12f;
            }
            FixtureList.Add(new Fixture());
        }

        public Vector2 Position { get; set; }
        public float Rotation { get; set; }
        public Vector2 LinearVelocity { get; set; }
        public float AngularVelocity { get; set; }
        /// <summary>Static bodies have no mass and are never moved.</summary>
        public float Mass { get; }
        public float LinearDamping { get; set; }
        public float AngularDamping { get; set; }
        public List<Fixture> FixtureList { get; } = new List<Fixture>();

        public void ApplyLinearImpulse(Vector2 impulse) => LinearVelocity += impulse * InverseMass;

        public void ApplyAngularImpulse(float impulse)
        {
            if (_inertia > 0f) AngularVelocity += impulse / _inertia;
        }
    }

    public class World
    {
        private const int Iterations = 8;
        /// <summary>Overlap left in place so that resting contacts are found again next step.</summary>
        private const float Slop = 0.005f;
        /// <summary>Slower impacts do not bounce, so that bodies can come to rest.</summary>
        private const float BounceThreshold = 1f;

        private readonly Vector2 _gravity;
        private readonly List<Body> _bodies = new List<Body>();

        public World(Vector2 gravity)
        {
            _gravity = gravity;
        }

        public Body CreateRectangle(float width, float height, float density, Vector2 position, float rotation, BodyType bodyType)
        {
            var body = new Body(width, height, density, position, rotation, bodyType);
            _bodies.Add(body);
            return body;
        }

        public void Remove(Body body) => _bodies.Remove(body);

        public void Step(float dt)
        {
            foreach (var body in _bodies)
            {
                if (body.InverseMass == 0f) continue;
                body.LinearVelocity = (body.LinearVelocity + _gravity * dt) * (1f / (1f + dt * body.LinearDamping));
                body.AngularVelocity /= 1f + dt * body.AngularDamping;
                body.Position += body.LinearVelocity * dt;
                body.Rotation += body.AngularVelocity * dt;
            }

            // Contacts are solved from the bottom up, so each body's support is settled before it.
            _bodies.Sort((p, q) => q.Position.Y.CompareTo(p.Position.Y));
            for (int i = 0; i < Iterations; i++)
                for (int a = 0; a < _bodies.Count; a++)
                    for (int b = a + 1; b < _bodies.Count; b++)
                        Collide(_bodies[a], _bodies[b]);
        }

        private static void Collide(Body a, Body b)
        {
            if (a.InverseMass + b.InverseMass == 0f) return;

            var d = b.Position - a.Position;
            float overlapX = a.HalfWidth + b.HalfWidth - Math.Abs(d.X);
            float overlapY = a.HalfHeight + b.HalfHeight - Math.Abs(d.Y);
            if (overlapX <= 0f || overlapY <= 0f) return;

            // The normal runs from a to b along the axis of least overlap. Y grows downward, so a
            // normal pointing up means b rests on a.
            var normal = overlapX < overlapY ? new Vector2(d.X < 0f ? -1f : 1f, 0f) : new Vector2(0f, d.Y < 0f ? -1f : 1f);
            float depth = Math.Min(overlapX, overlapY);
            if (normal.Y != 0f) RestOnSide(normal.Y < 0f ? b : a);

            var relative = b.LinearVelocity - a.LinearVelocity;
            float normalSpeed = relative.X * normal.X + relative.Y * normal.Y;

            // In a slow contact a body that carries a dynamic body on top counts as immovable, so
            // a stack holds in one step instead of sinking. Impacts use both masses.
            bool resting = normalSpeed > -BounceThreshold;
            float inverseMassA = resting && normal.Y < 0f && b.InverseMass > 0f ? 0f : a.InverseMass;
            float inverseMassB = resting && normal.Y > 0f && a.InverseMass > 0f ? 0f : b.InverseMass;
            float inverseMassSum = inverseMassA + inverseMassB;
            if (inverseMassSum == 0f) return;

            float correction = Math.Max(depth - Slop, 0f) * 0.8f / inverseMassSum;
            a.Position -= normal * (correction * inverseMassA);
            b.Position += normal * (correction * inverseMassB);
            if (normalSpeed >= 0f) return;

            var fixtureA = a.FixtureList[0];
            var fixtureB = b.FixtureList[0];
            float restitution = resting ? 0f : Math.Max(fixtureA.Restitution, fixtureB.Restitution);
            float normalImpulse = -(1f + restitution) * normalSpeed / inverseMassSum;

            // Friction works along the contact and is limited to friction × normal impulse.
            var tangent = new Vector2(-normal.Y, normal.X);
            float tangentSpeed = relative.X * tangent.X + relative.Y * tangent.Y;
            float maxFriction = MathF.Sqrt(fixtureA.Friction * fixtureB.Friction) * normalImpulse;
            float frictionImpulse = Math.Clamp(-tangentSpeed / inverseMassSum, -maxFriction, maxFriction);

            var impulse = normal * normalImpulse + tangent * frictionImpulse;
            a.LinearVelocity -= impulse * inverseMassA;
            b.LinearVelocity += impulse * inverseMassB;
        }

        /// <summary>
        /// A supported body spins down and turns toward the nearest quarter turn.
        /// </summary>
        private static void RestOnSide(Body body)
        {
            if (body.InverseMass == 0f) return;
            body.AngularVelocity *= 0.95f;
            float side = MathF.Round(body.Rotation / (MathF.PI / 2f)) * (MathF.PI / 2f);
            body.Rotation += (side - body.Rotation) * 0.05f;
        }
    }
}
