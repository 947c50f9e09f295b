/*
 * Holds fixed data and no behaviour: a vertex count and two tables whose entries are whole numbers
 * below that count, read by other code.
 */
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class OlyPeltTuck
    {
        /// <summary>
        /// Every whole number in NeckHung and in the first column of Moves lies from 0 to 423. All
        /// of them are therefore valid indices for a mesh with exactly this many vertices.
        /// </summary>
        internal const int VertexCount = 424;

        /// <summary>
        /// Ten numbers in ascending order; each one also heads a row of Moves.
        /// </summary>
        internal static readonly int[] NeckHung =
        {
            0, 1, 2, 6, 7, 134, 135, 136, 140, 141,
        };

        /// <summary>
        /// Each row holds four floats. The first is a whole number stored as a float; these are
        /// unique and ascend down the table, and they cast back to int exactly because floats hold
        /// whole numbers this small without loss. The other three values are small, none above
        /// 0.0011 in size. Rows can share their last three values, as the rows headed 1 and 136 do,
        /// so a row is found by its first column. Being rectangular, the array gives its row count
        /// through GetLength(0).
        /// </summary>
        internal static readonly float[,] Moves =
        {
            { 0f, -9E-05f, 0.000726f, -0.000127f },
            { 1f, 0f, 0.000447f, -0.000242f },
            { 2f, 3E-06f, 0.000864f, -0.000119f },
            { 6f, -0.000181f, 0.00036f, -0.000141f },
            { 7f, -1.4E-05f, 0.000154f, -6.2E-05f },
            { 61f, -8E-05f, 0.000246f, -9.2E-05f },
            { 63f, -0.000113f, 0.000303f, 0.000133f },
            { 65f, -1E-06f, 0.00046f, -3.7E-05f },
            { 66f, -0.000142f, 0.000258f, -7.9E-05f },
            { 67f, -1.5E-05f, 0.000485f, -8E-06f },
            { 68f, -0.000596f, 0.000776f, 0.000222f },
            { 69f, -0.000131f, 0.000769f, 7E-05f },
            { 70f, -0.000305f, 0.00057f, -9E-05f },
            { 71f, -1.3E-05f, 0.000162f, -4.5E-05f },
            { 72f, -0.000293f, 0.000741f, 0.000265f },
            { 73f, 2.1E-05f, 0.000285f, -0.000246f },
            { 74f, -4.7E-05f, 0.000573f, -2.9E-05f },
            { 75f, 8E-06f, 0.000379f, -0.000135f },
            { 87f, 0.00015f, 0.0005f, -0.000397f },
            { 99f, -5E-06f, 8E-05f, -4.9E-05f },
            { 100f, 4.2E-05f, 0.000712f, -0.000295f },
            { 101f, 2E-06f, 0.000109f, -3.7E-05f },
            { 102f, 4E-06f, 0.000193f, -0.00018f },
            { 103f, 0.00015f, 0.0005f, -0.000397f },
            { 132f, 0.000193f, 0.001067f, -0.000626f },
            { 133f, 0.00015f, 0.0005f, -0.000397f },
            { 134f, 0.000294f, 0.000679f, -0.000346f },
            { 135f, 3E-06f, 0.000864f, -0.000119f },
            { 136f, 0f, 0.000447f, -0.000242f },
            { 140f, 0.000214f, 0.000491f, -0.000246f },
            { 141f, 0.000104f, 0.000186f, -9.2E-05f },
            { 195f, 0.000169f, 0.000627f, -4.4E-05f },
            { 197f, 4.5E-05f, 0.000618f, -0.000266f },
            { 198f, 1E-05f, 2.3E-05f, -1.1E-05f },
            { 199f, 0.000483f, 0.000566f, -1E-05f },
            { 200f, 0.000179f, 0.000399f, -0.00019f },
            { 201f, 0.00057f, 0.000685f, -2.6E-05f },
            { 202f, 0.000157f, 0.000927f, -0.000304f },
            { 203f, 0.000746f, 0.000766f, -9.9E-05f },
            { 204f, 0.00041f, 0.000578f, -0.000457f },
            { 205f, 0.000117f, 0.000269f, -0.000132f },
            { 206f, 0.000302f, 0.000749f, 8.8E-05f },
            { 207f, 4E-05f, 0.000446f, -0.000217f },
            { 208f, 0.000204f, 0.00056f, -0.000139f },
            { 209f, 6.4E-05f, 0.000368f, -0.000183f },
            { 220f, 0.00015f, 0.0005f, -0.000397f },
            { 233f, 3.3E-05f, 0.000212f, -0.000105f },
            { 234f, 2E-06f, 0.000109f, -3.7E-05f },
            { 235f, 4.2E-05f, 0.000712f, -0.000295f },
            { 236f, 4.6E-05f, 0.000268f, -0.000132f },
            { 237f, 0.00015f, 0.0005f, -0.000397f },
            { 266f, 0.000193f, 0.001067f, -0.000626f },
            { 267f, 0.00015f, 0.0005f, -0.000397f },
            { 277f, 2E-06f, 2.5E-05f, -8E-06f },
            { 278f, -9E-06f, 2.3E-05f, -1.6E-05f },
            { 279f, 6E-06f, 3.9E-05f, -1.1E-05f },
            { 280f, -9E-06f, 4.8E-05f, -5.9E-05f },
            { 281f, -9E-06f, 3.8E-05f, -4.4E-05f },
            { 282f, -4.7E-05f, 0.000131f, -0.000101f },
            { 283f, -3E-05f, 8.8E-05f, -7.2E-05f },
            { 284f, -3.1E-05f, 9.1E-05f, -7.4E-05f },
            { 285f, -1.6E-05f, 4.9E-05f, -4.3E-05f },
            { 300f, 2E-06f, 2.5E-05f, -8E-06f },
            { 304f, 6E-06f, 3.9E-05f, -1.1E-05f },
            { 308f, -9E-06f, 3.8E-05f, -4.4E-05f },
            { 310f, -9E-06f, 2.3E-05f, -1.6E-05f },
            { 312f, -3E-05f, 8.8E-05f, -7.2E-05f },
            { 313f, -1.6E-05f, 4.9E-05f, -4.3E-05f },
            { 314f, -1E-05f, 2.4E-05f, -1.5E-05f },
            { 315f, -9E-06f, 4.8E-05f, -5.9E-05f },
            { 316f, -3.1E-05f, 9.1E-05f, -7.4E-05f },
            { 317f, -4.7E-05f, 0.000131f, -0.000101f },
            { 326f, -1.7E-05f, 0.000124f, -0.000133f },
            { 327f, -1.8E-05f, 0.000116f, -0.000124f },
            { 328f, -1.5E-05f, 0.000112f, -0.00012f },
            { 329f, -1.8E-05f, 0.000116f, -0.000124f },
            { 330f, -1.5E-05f, 0.000104f, -0.000111f },
            { 334f, -1.8E-05f, 0.000116f, -0.000124f },
            { 357f, -6E-06f, 2.1E-05f, -1.8E-05f },
            { 392f, -6E-06f, 2.1E-05f, -1.8E-05f },
            { 403f, -1.7E-05f, 0.000124f, -0.000133f },
            { 404f, -4.9E-05f, 0.000131f, -7.5E-05f },
            { 418f, -4.9E-05f, 0.000131f, -7.5E-05f },
            { 420f, -4.2E-05f, 0.000115f, -6.8E-05f },
            { 421f, -1.5E-05f, 0.000112f, -0.00012f },
            { 422f, -4.9E-05f, 0.000131f, -7.5E-05f },
            { 423f, -1.7E-05f, 0.000124f, -0.000133f },
        };
    }
}
