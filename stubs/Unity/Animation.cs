// Stand-in for Unity's animation and particle components (UnityEngine): an animator is its speed
// and parameter list, and a particle system keeps the shape, colour and emission it is given and
// whether it plays; nothing is animated or emitted.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public sealed class Animator : Behaviour
    {
        public float speed = 1f;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5
    }

    public sealed class ParticleSystem : Component
    {
        public ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Sphere;
        public float m_radius = 1f;
        public Vector3 m_shapePosition;
        public Vector3 m_shapeRotation;
        public Vector3 m_shapeScale = Vector3.one;
        public Color m_startColor = Color.white;
        public float m_rateOverTimeMultiplier = 1f;
        private bool _playing;

        public ShapeModule shape => new ShapeModule(this);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => _playing;

        /// <summary>
        /// Always 0 in this stub, since nothing is emitted; in Unity it counts the particles alive
        /// at that moment.
        /// </summary>
        public int particleCount => 0;

        /// <summary>
        /// Only sets a flag, and nothing here sets it back, so isPlaying stays true; Unity starts
        /// emitting, and isPlaying turns false again once a stopped or finished system is no longer
        /// playing.
        /// </summary>
        public void Play() => _playing = true;

        /// <summary>Writes through to its particle system, as Unity's modules do.</summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system) => _system = system;

            public ParticleSystemShapeType shapeType { get => _system.m_shapeType; set => _system.m_shapeType = value; }
            public float radius { get => _system.m_radius; set => _system.m_radius = value; }
            public Vector3 position { get => _system.m_shapePosition; set => _system.m_shapePosition = value; }
            public Vector3 rotation { get => _system.m_shapeRotation; set => _system.m_shapeRotation = value; }
            public Vector3 scale { get => _system.m_shapeScale; set => _system.m_shapeScale = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public MinMaxGradient startColor { get => new MinMaxGradient(_system.m_startColor); set => _system.m_startColor = value.color; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system) => _system = system;

            public float rateOverTimeMultiplier { get => _system.m_rateOverTimeMultiplier; set => _system.m_rateOverTimeMultiplier = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color) => this.color = color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
