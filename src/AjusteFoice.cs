/*
 * Holds the scythe's fitting settings and the math that places it in the hand. Init binds every
 * setting under the "Encaixe" section of a BepInEx config file, and Ajuste and Graus turn the
 * "x,y,z" text entries into vectors. Alinhar adds an EncaixeFoice component to a model. For a held
 * model it first uses BaseDe and Caixa to measure a reference rotation from the mesh bounds under
 * an "attach" child, once for the held weapon and once for the game's own scythe prefab. IKBraco
 * is a two-bone solver that bends shoulder and elbow so a palm point reaches a target while the
 * wrist keeps its world rotation.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// Ajustes da foice na mao: como segurar a haste e, a cada quadro, colocar as maos na haste.
    /// </summary>
    internal static class AjusteFoice
    {
        // ------------------------------------------------------------------ configuracao
        public static ConfigEntry<bool> CfgCapa;
        public static ConfigEntry<bool> CfgSuavizar;
        public static ConfigEntry<bool> CfgDuasMaos;
        public static ConfigEntry<bool> CfgLaminaSegue;
        public static ConfigEntry<bool> CfgPuxarMao;
        public static ConfigEntry<bool> CfgMaosNaHaste;
        public static ConfigEntry<bool> CfgLaminaNoCorte;
        public static ConfigEntry<bool> CfgEsqParado;
        /// <summary>
        /// These entries mix lengths in meters, angles in degrees and unitless factors; the
        /// description bound in Init gives the unit of each one.
        /// </summary>
        public static ConfigEntry<float> CfgComprimento, CfgPegadaBaixo, CfgPegadaCima, CfgGiro, CfgPalma,
            CfgGiroEspecial, CfgAfastarGiro, CfgAlturaGiro, CfgVaoMaosGiro, CfgCaboGiro,
            CfgPegadaParado, CfgAmplitudeCeifada, CfgGiroCeifada, CfgTorcaoCeifada, CfgCurvarCeifada,
            CfgGiroLaminaNoCorte, CfgGiroCostas, CfgInclinacaoCostas, CfgAfastarCostas, CfgAlturaCostas,
            CfgParaForaCostas, CfgAfastarParado, CfgTamanhoSuporte, CfgGiroSuporte, CfgPegadaSuporte,
            CfgSuavizarMin, CfgSuavizarVel;
        /// <summary>
        /// These four entries hold three comma-separated numbers as text, which Ajuste turns into
        /// offsets and Graus into rotations.
        /// </summary>
        public static ConfigEntry<string> CfgAjusteEsq, CfgAjusteDir, CfgGiroMaoEsq, CfgGiroMaoDir;

        /// <summary>
        /// Every field stays null until this runs. Ajuste accepts a null entry and returns a zero
        /// vector, but the other entries do not. Bind keeps a value already saved in the file, so
        /// these defaults only apply to keys that are new.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            CfgComprimento = c.Bind("Encaixe", "Comprimento", 2.0f, "Tamanho da foice em metros (do cabo ate o alto da lamina).");
            CfgPegadaBaixo = c.Bind("Encaixe", "PegadaMaoDeBaixo", 0.45f, "Distancia (m) do fim do cabo ate a mao de baixo. Maior = segura mais perto da lamina.");
            CfgPegadaCima = c.Bind("Encaixe", "PegadaMaoDeCima", 0.95f, "Distancia (m) do fim do cabo ate a mao de cima, quando a mao esquerda solta durante o golpe.");
            CfgPegadaParado = c.Bind("Encaixe", "PegadaParado", 0.35f, "Parado ou andando (uma mao, como a atgeir): distancia (m) do fim do cabo ate a mao.");
            CfgAmplitudeCeifada = c.Bind("Encaixe", "AmplitudeCeifada", 1.0f, "Ultimo golpe (ceifada): quanto as maos se afastam do corpo nos arcos. 1 = normal.");
            CfgTorcaoCeifada = c.Bind("Encaixe", "TorcaoDoTroncoNaCeifada", 70f, "Ultimo golpe (ceifada): quanto (graus) o tronco pode virar para acompanhar a foice. 0 = nao vira.");
            CfgCurvarCeifada = c.Bind("Encaixe", "CurvarCorpoNaCeifada", 1f, "Ultimo golpe (ceifada): quanto o corpo se curva quando a foice desce (0 = nada, 1 = normal).");
            CfgGiroCeifada = c.Bind("Encaixe", "GiroDaLaminaNaCeifada", 0f, "Ultimo golpe (ceifada): ajuste extra (graus) da lamina, se ficar virada errado. Ex.: 180.");
            CfgGiro = c.Bind("Encaixe", "GiroNaHaste", 0f, "Gira a foice em volta da haste (graus) nos golpes normais. Ex.: 90, 180, -90.");
            CfgDuasMaos = c.Bind("Encaixe", "EncaixarNasDuasMaos", true, "A cada quadro a haste passa pelas duas maos.");
            CfgPuxarMao = c.Bind("Encaixe", "PuxarMaoParaHaste", true, "Durante os golpes, se a animacao soltar uma mao, ela e puxada de volta para a haste.");
            CfgMaosNaHaste = c.Bind("Encaixe", "MaosVaoAteAHaste", true, "No fim de cada quadro as maos vao ate a haste (a foice fica onde esta).");
            CfgLaminaNoCorte = c.Bind("Encaixe", "LaminaAcompanhaOCorte", true, "Em todos os golpes: a lamina gira em volta da haste para ficar no plano do corte, apontando para onde ele vai.");
            CfgGiroLaminaNoCorte = c.Bind("Encaixe", "GiroDaLaminaNoCorte", 0f, "Ajuste extra (graus) da lamina nesses golpes, se ficar virada errado. Ex.: 180.");
            CfgCapa = c.Bind("Encaixe", "CapaSemTremer", true, "Depois de desenhar cada quadro, devolve os ossos do braco e do tronco a pose da animacao. Assim a capa (que tem fisica de pano) sempre ve a mesma pose e nao treme.");
            CfgEsqParado = c.Bind("Encaixe", "MaoEsquerdaNaHasteParado", true, "Parado ou andando: a mao esquerda tambem segura a haste (false = como a atgeir, so a direita).");
            CfgPalma = c.Bind("Encaixe", "PontoDaPalma", 0.6f, "Onde a haste passa na mao direita: 0 = pulso, 1 = nos dos dedos.");
            // The default uses ',' between components, which is why Ajuste parses each part with
            // the invariant culture and not one that uses ',' as its decimal mark.
            CfgAjusteDir = c.Bind("Encaixe", "AjusteMaoDireita", "-3,0,-3", "Ajuste fino do ponto da mao direita, em centimetros: para os dedos, para o polegar, para a palma. Valor positivo leva o ponto para la, e a mao vai para o lado contrario. Muda com o jogo aberto.");
            CfgAjusteEsq = c.Bind("Encaixe", "AjusteMaoEsquerda", "-5,0,-3", "Ajuste fino do ponto da mao esquerda, em centimetros: para os dedos, para o polegar, para a palma. Ex.: 2,0,1");
            CfgGiroMaoDir = c.Bind("Encaixe", "RotacaoMaoDireita", "0,-10,0", "Gira a mao direita para encaixar a pegada, em graus: em volta da linha dos dedos, em volta da linha do polegar, em volta da palma (torce o pulso). Ex.: 0,15,-10. A mao continua no cabo. Muda com o jogo aberto.");
            CfgGiroMaoEsq = c.Bind("Encaixe", "RotacaoMaoEsquerda", "10,0,25", "Gira a mao esquerda para encaixar a pegada, em graus: em volta da linha dos dedos, em volta da linha do polegar, em volta da palma (torce o pulso). Ex.: 0,15,-10. A mao continua no cabo. Muda com o jogo aberto.");
            CfgLaminaSegue = c.Bind("Encaixe", "LaminaNaFrenteNosGiros", true, "Nos giros a foice fica para fora do corpo, nas duas maos, com a ponta da lamina indo na frente.");
            CfgGiroEspecial = c.Bind("Encaixe", "GiroDaLaminaNosGiros", 0f, "Ajuste extra (graus) da lamina nos giros, se ainda ficar virada errado. Ex.: 180.");
            CfgAfastarGiro = c.Bind("Encaixe", "AfastarMaosDoPeitoNosGiros", 0.52f, "Nos giros, quanto as maos ficam a frente do peito (m).");
            CfgVaoMaosGiro = c.Bind("Encaixe", "DistanciaEntreMaosNosGiros", 0.32f, "Nos giros, distancia entre as duas maos na haste (m).");
            CfgCaboGiro = c.Bind("Encaixe", "CaboAtrasDaMaoNosGiros", 0.1f, "Nos giros, quanto do cabo sobra atras da mao de baixo (m).");
            CfgAlturaGiro = c.Bind("Encaixe", "AlturaDasMaosNosGiros", -0.1f, "Nos giros, altura das maos em relacao ao peito (m). Negativo = mais baixo.");
            CfgGiroCostas = c.Bind("Encaixe", "GiroNasCostas", 0f, "Gira a foice nas costas em volta da haste (graus). 180 = lamina para o outro lado.");
            CfgSuavizar = c.Bind("Encaixe", "SuavizarGolpes", true, "Golpes normais (os 4 do combo): tira a tremida da foice com um filtro que suaviza o que e lento e segue o que e rapido.");
            CfgSuavizarMin = c.Bind("Encaixe", "SuavizacaoForca", 4f, "Quanto menor, mais suave (e mais atrasada) a foice fica nas partes lentas do golpe. 2 = bem suave, 8 = quase nada. Muda com o jogo aberto.");
            CfgSuavizarVel = c.Bind("Encaixe", "SuavizacaoSegueOGolpe", 3f, "Quanto o filtro se abre quando o golpe acelera. Maior = segue o golpe rapido mais de perto (menos atraso), menor = mais suave. Muda com o jogo aberto.");
            CfgTamanhoSuporte = c.Bind("Encaixe", "TamanhoNoSuporte", 1f, "Suportes de parede/chao: tamanho da foice (1 = normal).");
            CfgGiroSuporte = c.Bind("Encaixe", "GiroNoSuporte", 180f, "Suportes de parede/chao: gira a foice em volta da haste (graus). 180 = lamina para o outro lado.");
            CfgPegadaSuporte = c.Bind("Encaixe", "PontoPresoNoSuporte", 0.9f, "Suportes de parede/chao: distancia (m) do fim do cabo ate o ponto preso no suporte. Maior = a foice anda para o lado do cabo.");
            CfgParaForaCostas = c.Bind("Encaixe", "InclinarParaForaParado", 6f, "Parado: inclina a foice nas costas para fora (a parte de baixo se afasta da capa), em graus. 0 = nao inclina.");
            CfgAfastarParado = c.Bind("Encaixe", "AfastarMaisParado", 0.01f, "Parado: afasta a foice mais esse tanto (m) das costas, para nao entrar na capa.");
            CfgInclinacaoCostas = c.Bind("Encaixe", "InclinacaoNasCostas", 30f, "Inclinacao da foice nas costas (graus). Negativo = para o outro lado.");
            CfgAfastarCostas = c.Bind("Encaixe", "AfastarDasCostas", 0.2f, "Distancia da foice ate as costas (m).");
            CfgAlturaCostas = c.Bind("Encaixe", "AlturaNasCostas", -0.1f, "Sobe (+) ou desce (-) a foice nas costas (m).");
        }

        // ------------------------------------------------------------------ onde a haste prende na mao
        // O modelo da foice, na mao ou nas costas, dirige o encaixe.
        // Referencia: a foice do jogo, com o mesmo encaixe nos suportes.
        /// <summary>Caixa, em coordenadas do attach, do que o ATTACH da foice alcanca. O que se chama foice_modelo fica de fora. Nada alcanca: nada.</summary>
        private static bool Caixa(Transform attach, out Bounds caixa)
        {
            // caixa starts from the first corner found, with zero size, so the result holds only
            // real corners and never the origin of a default Bounds.
            bool achou = false; caixa = new Bounds();
            // Passing true includes inactive children, so hidden parts of the model still shape
            // the box.
            foreach (MeshFilter m in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes without shared data, and the one named foice_modelo, add nothing to the
                // box.
                if (m.sharedMesh == null || m.name == "foice_modelo") continue;
                // md maps the mesh's local space into the attach's local space, so the box is
                // measured in attach coordinates.
                Bounds b = m.sharedMesh.bounds; Matrix4x4 md = attach.worldToLocalMatrix * m.transform.localToWorldMatrix;
                for (int j = 0; j < 8; j++)
                {
                    // Os oito cantos da caixa, cada um no seu sinal de cada eixo (bits: 0 menos, 1 mais, X o de 1, Y o de 2, Z o de 4).
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((j & 1) == 0 ? -1 : 1, (j & 2) == 0 ? -1 : 1, (j & 4) == 0 ? -1 : 1));
                    // All eight corners are transformed, not only min and max, so a mesh rotated
                    // relative to the attach is still enclosed; the box is axis-aligned in attach
                    // space and can be larger than the mesh.
                    Vector3 q = md.MultiplyPoint3x4(p);
                    if (!achou) { caixa = new Bounds(q, Vector3.zero); achou = true; } else caixa.Encapsulate(q);
                }
            }
            // False means no usable mesh, and caixa is then the default empty Bounds.
            return achou;
        }

        /// <summary>
        /// Builds a rotation whose up follows the model's long axis and whose forward points toward
        /// the model's bulk, both in attach space. It returns false only for a null weapon or one
        /// without an "attach" child. With an attach but no usable mesh it still returns true, and
        /// the defaults give LookRotation(forward, up), the identity.
        /// </summary>
        private static bool BaseDe(GameObject arma, out Quaternion q)
        {
            q = Quaternion.identity;
            if (arma == null) return false;
            Transform a = arma.transform.Find("attach");
            Vector3 alvo = Vector3.up, vante = Vector3.forward; Bounds caixa;
            if (a != null && Caixa(a, out caixa))
            {
                // O alvo segue o maior lado da caixa, para o sentido em que ela mais se afasta do attach.
                Vector3 sz = caixa.size;
                // Picks the longest box side, with ties going to X and then to Y; for example,
                // size (0.1, 2.0, 0.4) picks up.
                alvo = sz.x >= sz.y && sz.x >= sz.z ? Vector3.right : sz.y >= sz.z ? Vector3.up : Vector3.forward;
                // Flips the axis when the box reaches farther on the negative side. A box from
                // -1.6 to 0.4 along Y gives alvo = down, pointing from the attach toward the far
                // end.
                if (Mathf.Abs(Vector3.Dot(caixa.max, alvo)) < Mathf.Abs(Vector3.Dot(caixa.min, alvo))) alvo = -alvo;
                // Removing the box center's part along alvo leaves vante perpendicular to alvo,
                // pointing toward where the mass sits off the long axis.
                vante = Vector3.ProjectOnPlane(caixa.center, alvo);
                // A center that lies on the axis leaves nothing after projection, so world forward
                // and then right are tried. At least one of them is off any axis the longest-side
                // choice can give.
                if (vante.sqrMagnitude < 1e-6f) vante = Vector3.ProjectOnPlane(Vector3.forward, alvo);
                if (vante.sqrMagnitude < 1e-6f) vante = Vector3.ProjectOnPlane(Vector3.right, alvo);
                vante.Normalize();
            }
            // With forward perpendicular to up, LookRotation gives an exact basis whose up lies
            // along the long axis.
            q = Quaternion.LookRotation(vante, alvo);
            return a != null;
        }

        /// <summary>
        /// Prepara o modelo: o eixo por modelo, entre a base dele e a da foice do jogo, e como ele fica na
        /// mao, no suporte e nos giros.
        /// </summary>
        public static void Alinhar(Transform modelo, GameObject arma, bool costas)
        {
            // Every field on the new component is set before Aplicar is called.
            EncaixeFoice e = modelo.gameObject.AddComponent<EncaixeFoice>();
            e.NasCostas = costas;
            e.Comprimento0 = ModeloFoice.ComprimentoOriginal;
            // A model on the back gets no measured base: Base, BaseSuporte and TemSuporte keep the
            // values the component starts with.
            if (costas)
            {
                e.Aplicar();
                CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Encaixe nas costas: preso ao peito.");
                return;
            }
            // The held weapon's base is written straight into the component's field through out,
            // and the return value is ignored.
            BaseDe(arma, out e.Base);
            // Casal da foice do jogo: a prefab, nao o que esta na mao.
            GameObject orig = Jotunn.Managers.PrefabManager.Instance.GetPrefab(CeifadoraPlugin.FoiceDoJogo);
            // TemSuporte is true only when the prefab named FoiceDoJogo was found and has an
            // attach child; a null prefab makes BaseDe return false.
            e.TemSuporte = BaseDe(orig, out e.BaseSuporte);
            e.Aplicar();
            CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Encaixe na mao: base " + arma.name
                + "; nos suportes: " + (e.TemSuporte ? "como a foice do jogo" : "foice do jogo nao achada") + ".");
        }

        /// <summary>Ajuste fino da mao esquerda, em metros.</summary>
        public static Vector3 AjusteEsq()
        {
            // Uses the same parsing as any vector entry: "-5,0,-3" gives (-0.05, 0, -0.03) m.
            return Ajuste(CfgAjusteEsq);
        }

        /// <summary>Um ajuste em graus, de um ConfigEntry de vetor.</summary>
        public static Vector3 Graus(ConfigEntry<string> cfg)
        {
            // Ajuste divides each number by 100, so multiplying back restores the typed values:
            // "10,0,25" gives (10, 0, 25) degrees, up to float rounding.
            return Ajuste(cfg) * 100f;
        }

        /// <summary>Um ajuste fino, em centimetros, de um ConfigEntry de vetor.</summary>
        public static Vector3 Ajuste(ConfigEntry<string> cfg)
        {
            // A null entry or a null value becomes an empty string, which yields a zero vector.
            string[] p = (cfg?.Value ?? "").Split(',');
            float f(int i)
            {
                // Parts are read with the invariant culture, so '.' is the decimal mark. A missing
                // or unparseable part becomes 0 and extra parts are ignored, so "2,abc" gives
                // (0.02, 0, 0).
                return i < p.Length && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? v / 100f
                    : 0f;
            }
            return new Vector3(f(0), f(1), f(2));
        }

        // ------------------------------------------------------ IK analitico de um braco
        /// <summary>
        /// Leva a palma da mao ate o alvo girando ombro e cotovelo; o pulso mantem a rotacao que tinha.
        /// Parte da rotacao atual dos ossos.
        /// </summary>
        public static void IKBraco(Transform ombro, Transform cotovelo, Transform pulso, Vector3 alvo, Vector3 palma, float peso)
        {
            // Missing bones or a weight of zero or less leave the pose unchanged; the clamp below
            // treats a weight above 1 as 1.
            if (ombro == null || cotovelo == null || pulso == null || peso <= 0f) return;

            // The wrist's world rotation is saved and restored at the end. The next step measures
            // the wrist-to-palm offset in the current pose, and the wrist goal is the target minus
            // that offset, moved only peso of the way from the current wrist (0.5 stops halfway).
            // The palm lands on target only because that offset is kept.
            Quaternion pulso0 = pulso.rotation;
            // a palma fica no alvo: desconta o que vai do pulso ate a palma
            Vector3 v = Vector3.Lerp(pulso.position, alvo - (palma - pulso.position), Mathf.Clamp01(peso));

            Vector3 o = ombro.position, c = cotovelo.position, p = pulso.position;
            // l1 is shoulder to elbow and l2 is elbow to wrist, both taken from the current pose.
            // A bone of near-zero length aborts the solve.
            float l1 = (c - o).magnitude, l2 = (p - c).magnitude;
            if (l1 < 1e-4f || l2 < 1e-4f) return;
            // Clamping between 1 cm and full reach minus 2 mm keeps the cosine terms valid and
            // keeps the arm from locking straight; a target out of reach gives an almost straight
            // arm.
            float dAlvo = Mathf.Clamp((v - o).magnitude, 0.01f, l1 + l2 - 0.002f);

            Vector3 u1 = (c - o).normalized;
            Vector3 u2 = (p - o).normalized;
            Vector3 u3 = (v - o).normalized;
            Vector3 r1 = -u1;
            Vector3 d2 = (p - c).normalized;

            // In radians: ang1 is the current angle at the shoulder between the upper arm and the
            // shoulder-to-wrist line, ang2 is the current elbow angle, and ang3 is the angle from
            // the current wrist direction to the goal direction.
            float ang1 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(u2, u1), -1f, 1f));
            float ang2 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(r1, d2), -1f, 1f));
            float ang3 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(u2, u3), -1f, 1f));

            // Law of cosines for the triangle with sides l1, l2 and dAlvo: angC is the shoulder
            // angle it needs and angP the elbow angle. For example, l1 = l2 = dAlvo = 0.3 gives 60
            // degrees for each.
            float angC = Mathf.Acos(Mathf.Clamp((l2 * l2 - l1 * l1 - dAlvo * dAlvo) / (-2f * l1 * dAlvo), -1f, 1f));
            float angP = Mathf.Acos(Mathf.Clamp((dAlvo * dAlvo - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f));

            // This is the normal of the arm's plane. When the arm is straight the cross product
            // vanishes, and the shoulder's forward picks the bend plane instead.
            Vector3 eixo = Vector3.Cross(u2, u1);
            if (eixo.sqrMagnitude < 1e-8f) eixo = Vector3.Cross(u2, ombro.forward);
            eixo.Normalize();

            // IK do braco todo, antebraco primeiro.
            cotovelo.rotation = Quaternion.AngleAxis((angP - ang2) * Mathf.Rad2Deg, eixo) * cotovelo.rotation;
            // Both bones turn about the same axis by the difference between the needed and the
            // current angle, so the arm stays in its plane; turning the shoulder also carries the
            // forearm that was just bent.
            ombro.rotation = Quaternion.AngleAxis((angC - ang1) * Mathf.Rad2Deg, eixo) * ombro.rotation;

            // Aponta o braco para a direcao do alvo.
            Vector3 eixo2 = Vector3.Cross(u2, u3);
            // Skipped when the wrist already points at the goal or exactly away from it, where the
            // swing axis is undefined.
            if (eixo2.sqrMagnitude > 1e-8f)
                ombro.rotation = Quaternion.AngleAxis(ang3 * Mathf.Rad2Deg, eixo2.normalized) * ombro.rotation;

            // Writing back the saved world rotation means only the wrist's position follows the
            // arm.
            pulso.rotation = pulso0;
        }
    }
}
