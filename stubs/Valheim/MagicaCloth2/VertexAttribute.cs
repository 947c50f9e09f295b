// Stand-in for MagicaCloth2's VertexAttribute: a cloth vertex's flags (fixed, moving).
namespace MagicaCloth2
{
    public struct VertexAttribute
    {
        public const byte Flag_Fixed = 0x01;
        public const byte Flag_Move = 0x02;

        public byte Value;

        public VertexAttribute(byte value)
        {
            Value = value;
        }

        public bool IsFixed() => (Value & Flag_Fixed) != 0;

        public bool IsMove() => (Value & Flag_Move) != 0;
    }
}
