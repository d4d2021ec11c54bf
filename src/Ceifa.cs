using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>Trilho da ceifa — Catmull-Rom sobre pontos-chave (mão, direção da lâmina).</summary>
    internal static class Ceifa
    {
        // instantes, ponto (espaço do rootHolder) e direção da lâmina
        private static readonly float[] T =
            { 0f, 0.22f, 0.38f, 0.55f, 0.70f, 0.85f, 1f };
        /// <summary>
        /// P and H need exactly one entry per instant in T, in the same order.
        /// </summary>
        private static readonly Vector3[] P =
        {
            new Vector3( 0.25f, -0.15f,  0.15f),   // atrás, recolhida
            new Vector3( 0.20f,  0.15f,  0.10f),   // recuo / carrega
            new Vector3( 0.05f,  0.30f,  0.20f),   // topo do arco
            new Vector3(-0.10f,  0.00f,  0.40f),   // sweep
            new Vector3(-0.05f, -0.35f,  0.45f),   // arrasta na terra
            new Vector3( 0.15f, -0.35f,  0.30f),   // saída pela diagonal
            new Vector3( 0.30f, -0.25f,  0.15f)    // próximo ao quadril, abrindo a guarda
        };
        private static readonly Vector3[] H =
        {
            new Vector3( 0.55f,  0.35f, -0.75f),   // apontada pra baixo-trás
            new Vector3( 0.35f,  0.90f, -0.25f),   // subindo, passando pra over-head
            new Vector3(-0.10f,  0.95f,  0.30f),   // topo pra frente
            new Vector3(-0.55f,  0.25f,  0.80f),   // abaixa com o sweep
            new Vector3(-0.75f, -0.35f,  0.55f),   // rumo ao chão
            new Vector3( 0.20f, -0.45f,  0.87f),   // na terra
            new Vector3( 0.75f, -0.30f,  0.40f)    // cruza o corpo saindo à direita — guarda
        };

        /// <summary>
        /// Gives p1 at t=0 and p2 at t=1, so the path passes through every key pose.
        /// </summary>
        private static Vector3 CR(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                           + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        public static void Amostra(float u, out Vector3 mao, out Vector3 haste)
        {
            u = Mathf.Clamp01(u);
            // Stops at T.Length-2 so i+1 stays valid; a u lying on a knot stays in the lower
            // segment.
            int i = 0;
            while (i < T.Length - 2 && u > T[i + 1]) i++;
            // For example, u=0.3 gives i=1 and a=(0.3-0.22)/0.16=0.5.
            float a = Mathf.InverseLerp(T[i], T[i + 1], u);
            // At either end the missing neighbour repeats the endpoint instead of indexing out of
            // range.
            int i0 = Mathf.Max(0, i - 1), i2 = Mathf.Min(T.Length - 1, i + 2);

            mao = CR(P[i0], P[i], P[i + 1], P[i2], a);
            haste = CR(H[i0].normalized, H[i].normalized, H[i + 1].normalized, H[i2].normalized, a);
            // Blended unit directions can nearly cancel; then use the next key direction instead.
            if (haste.sqrMagnitude < 1e-4f) haste = H[i + 1];
            haste.Normalize();
        }
    }
}
