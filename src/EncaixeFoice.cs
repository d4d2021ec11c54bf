/*
 * Drives the pose of a two-handed weapon model held by a humanoid. It runs once per frame in
 * LateUpdate. Aplicar first sets scale and a base pose from configuration. For a humanoid owner,
 * Restaurar undoes the bone rotations written the frame before. Weights for each attack mode are
 * then eased, and the weapon and arms are posed through Segurar, Torcer, LaminaNoCorte, Filtrar
 * and Agarrar. Gravar records the result. A coroutine can put the bones back after rendering, and
 * on the back the model follows the torso instead (Costas).
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// An order of 500 runs this LateUpdate after scripts with a lower order value, so its writes
    /// to the model and bones come after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class EncaixeFoice : MonoBehaviour
    {
        /// <summary>
        /// Ratio of the configured length to the model's length at scale 1, with a floor of 0.1 on
        /// the divisor. Example: CfgComprimento 2 with Comprimento0 1.6 gives 1.25.
        /// </summary>
        private float Escala => AjusteFoice.CfgComprimento.Value / Mathf.Max(0.1f, Comprimento0);

        /// <summary>
        /// Sets local scale, rotation and position for one of three modes: back, stand or hand.
        /// LateUpdate calls it before any other posing, so every later step starts from this base
        /// pose.
        /// </summary>
        public void Aplicar()
        {
            // Until the configuration is bound there is nothing to scale by, so the model is left
            // untouched.
            if (AjusteFoice.CfgComprimento == null) return;
            if (NasCostas)
            {
                var pai = transform.parent;
                // Dividing by the parent's world Y scale keeps the world size equal to Escala. A
                // parent scale outside 0.05 to 20, or no parent, counts as 1. Example: Escala 1.25
                // under a parent of 0.5 gives a local scale of 2.5.
                float pk = pai != null ? Mathf.Abs(pai.lossyScale.y) : 1f;
                if (pk < 0.05f || pk > 20f) pk = 1f;
                transform.localScale = Vector3.one * (Escala / pk);
                // Only scale is set here; Costas writes the world rotation and position later in
                // the same LateUpdate.
                return;
            }
            // Empunhada num expositor, o comprimento se ajusta junto e o modelo
            // muda de postura.
            if (_noSuporte && TemSuporte)
            {
                // The stand multiplier also scales the grip offset below, so the grip stays at the
                // same relative point on the handle.
                transform.localScale = Vector3.one * Escala * AjusteFoice.CfgTamanhoSuporte.Value;
                // The yaw is applied after the base, so it turns about the model's own up axis,
                // which is the handle.
                var rs = BaseSuporte * Quaternion.AngleAxis(AjusteFoice.CfgGiroSuporte.Value, Vector3.up);
                transform.localRotation = rs;
                // Desloca ao longo do eixo do cabo, na escala do suporte.
                transform.localPosition = -(rs * Vector3.up) * (AjusteFoice.CfgPegadaSuporte.Value * AjusteFoice.CfgTamanhoSuporte.Value);
                return;
            }
            // In the hand: pure length scale, then base rotation plus the CfgGiro yaw.
            transform.localScale = Vector3.one * Escala;
            var r = Base * Quaternion.AngleAxis(AjusteFoice.CfgGiro.Value, Vector3.up);
            transform.localRotation = r;
            // Desloca ao longo do eixo do cabo: CfgPegada maior recua o ponto de
            // aderência, encostando a pega na base da mão.
            transform.localPosition = -(r * Vector3.up) * AjusteFoice.CfgPegadaParado.Value;
        }

        // A base representa a rotação do dono no momento em que a arma é
        // levantada. A partir dela, um giro fixo em Y (CfgGiro) acompanha a mão.
        // O giro é reaplicado no LateUpdate, todo quadro; mudar o giro na
        // configuração atualiza na hora.
        public Quaternion Base = Quaternion.identity;
        /// <summary>
        /// Base rotation used instead of Base while the model sits on a stand.
        /// </summary>
        public Quaternion BaseSuporte = Quaternion.identity;
        /// <summary>
        /// Length of the model at scale 1, used as the divisor of Escala.
        /// </summary>
        public float Comprimento0 = 1f;
        /// <summary>
        /// Selects back mode in both Aplicar and LateUpdate; while true, no hand or arm posing
        /// runs.
        /// </summary>
        public bool NasCostas;
        /// <summary>
        /// Stand posing needs this and also an ItemStand found above the model by Procurar.
        /// </summary>
        public bool TemSuporte;
        /// <summary>
        /// _procurou makes Procurar run only once; _noSuporte is whether an ItemStand was an
        /// ancestor at that moment.
        /// </summary>
        bool _noSuporte, _procurou;
        Animator _anim;
        /// <summary>
        /// Cached humanoid bones; any of them can be null when the rig lacks that bone.
        /// </summary>
        Transform _r, _l, _r1, _r2, _r3, _ri, _rt, _l1, _l2, _l3, _li, _lt, _ro, _rc, _lo, _lc, _peito;

        Character _dono;

        /// <summary>
        /// Spin-mode state: _radial is the smoothed facing of the torso, _sinal the filtered yaw
        /// rate, and _lado the leading side (+1 or -1). The _peso fields are mode weights eased
        /// between 0 and 1.
        /// </summary>
        Vector3 _radial, _radialAnt, _ladoCeifa; float _sinal, _pesoGiro, _pesoAtq, _pesoCeifa;
        float _lado = 1f;
        /// <summary>
        /// _u is the scythe-sweep time, which only moves forward. _temFrente and _frenteMed hold
        /// Medir's previous facing, and _avancando marks an advance in progress.
        /// </summary>
        float _u; bool _ceifando, _temFrente, _avancando;

        // Trilha própria do Golpe 3 (Asgeir) no vocabulário do dono humanoide.
        Transform _hips, _ul, _ll, _ft;
        /// <summary>
        /// Weight of the Golpe3 trail pose.
        /// </summary>
        float _pesoProp;
        Vector3 _frenteMed, _frenteAvanco;

        /// <summary>
        /// _uAnt is the furthest advance time seen; _yawSuave and _leanSuave are the smoothed torso
        /// twist and lean in Torcer.
        /// </summary>
        float _uAnt, _yawSuave, _leanSuave;

        // Hierarquia do dono para girar o tronco.
        Transform _spine, _chest, _pescoco, _cabeca;
        /// <summary>
        /// Handle direction from the previous frame, used by LaminaNoCorte to get angular speed.
        /// </summary>
        Vector3 _hAnt;
        /// <summary>
        /// Current cutting axis; length below about 0.7 means no axis yet.
        /// </summary>
        Vector3 _eixoCorte;
        float _pesoCorte;
        /// <summary>
        /// False makes the next LaminaNoCorte call only store the handle direction and reset the
        /// cut state.
        /// </summary>
        bool _temPonta;
        /// <summary>
        /// Makes Costas log at most once.
        /// </summary>
        bool _logou;
        /// <summary>
        /// Idle weight on the back, 1 when the owner stands still.
        /// </summary>
        float _pesoParado;

        /// <summary>
        /// Filter state in owner space: rotation, position, filtered angular speed (deg/s), linear
        /// speed, blend weight, and whether it has been initialised.
        /// </summary>
        Quaternion _fRot; Vector3 _fPos; float _fW, _fV, _pesoFiltro; bool _fTem;

        // Ossos que podem ser mexidos aqui e a rotação escrita em cada um no fim do quadro.
        Transform[] _mex; Quaternion[] _bruto, _escrito;

        /// <summary>
        /// Looks up the owner, animator and bones from the parents. It runs on the first LateUpdate
        /// only, and the results are not refreshed afterwards.
        /// </summary>
        void Procurar()
        {
            _procurou = true;
            _noSuporte = GetComponentInParent<ItemStand>() != null;
            _dono = GetComponentInParent<Character>();
            _anim = GetComponentInParent<Animator>();
            if (_anim == null || !_anim.isHuman) return; // sem descritor não há ossos
            Transform B(HumanBodyBones o) => _anim.GetBoneTransform(o);
            _r = B(HumanBodyBones.RightHand); _l = B(HumanBodyBones.LeftHand);
            _r1 = B(HumanBodyBones.RightMiddleProximal); _r2 = B(HumanBodyBones.RightMiddleIntermediate); _r3 = B(HumanBodyBones.RightMiddleDistal);
            _ri = B(HumanBodyBones.RightIndexProximal); _rt = B(HumanBodyBones.RightThumbProximal);
            _l1 = B(HumanBodyBones.LeftMiddleProximal); _l2 = B(HumanBodyBones.LeftMiddleIntermediate); _l3 = B(HumanBodyBones.LeftMiddleDistal);
            _li = B(HumanBodyBones.LeftIndexProximal); _lt = B(HumanBodyBones.LeftThumbProximal);
            _ro = B(HumanBodyBones.RightUpperArm); _rc = B(HumanBodyBones.RightLowerArm);
            _lo = B(HumanBodyBones.LeftUpperArm); _lc = B(HumanBodyBones.LeftLowerArm);
            // The chest bone falls back from UpperChest to Chest to Spine, taking the first the
            // rig has.
            _peito = B(HumanBodyBones.UpperChest) ?? B(HumanBodyBones.Chest) ?? B(HumanBodyBones.Spine);
            _spine = B(HumanBodyBones.Spine); _chest = B(HumanBodyBones.Chest);
            _pescoco = B(HumanBodyBones.Neck); _cabeca = B(HumanBodyBones.Head);
            // Hips and the left leg are used only to scale the Golpe3 trail to the owner's leg
            // length.
            _hips = B(HumanBodyBones.Hips); _ul = B(HumanBodyBones.LeftUpperLeg); _ll = B(HumanBodyBones.LeftLowerLeg);
            _ft = B(HumanBodyBones.LeftFoot);
        }

        // Palma da mão: o meio dos ossos dos dedos, não _r.position, o punho.
        Vector3 PalmaDireita()
        {
            // Without the middle-finger base bone, the wrist position is returned.
            if (_r1 == null) return _r.position;
            // The average of the three middle-finger bones and the index base counts the middle
            // base twice when there is no index bone. Without the outer middle bones, the point is
            // interpolated from wrist to finger by CfgPalma; 0.5 gives the midpoint.
            var p = _r2 != null && _r3 != null
                ? (_r1.position + _r2.position + _r3.position + (_ri != null ? _ri.position : _r1.position)) * 0.25f
                : Vector3.Lerp(_r.position, _r1.position, AjusteFoice.CfgPalma.Value);
            // Ajuste fino, no sistema da própria palma para valer igual com
            // o cabo torcido em qualquer sentido.
            var a = AjusteFoice.Ajuste(AjusteFoice.CfgAjusteDir);
            // A zero offset skips building the palm basis.
            if (a != Vector3.zero)
            {
                var dedos = (_r1.position - _r.position).normalized;
                var costas = _rt != null ? Vector3.ProjectOnPlane(_rt.position - _r.position, dedos).normalized : -_r.right;
                // The basis is fingers (wrist to finger), back (thumb direction made perpendicular
                // to the fingers, or -right without a thumb), and their cross product. The offset
                // components x, y and z map onto these three in order.
                var lado = Vector3.Cross(costas, dedos).normalized;
                p += dedos * a.x + costas * a.y + lado * a.z;
            }
            return p;
        }

        /// <summary>
        /// Same as PalmaDireita for the left hand, with a fixed 0.85 interpolation.
        /// </summary>
        Vector3 PalmaEsquerda()
        {
            Vector3 p;
            if (_l1 != null && _l2 != null && _l3 != null)
                p = (_l1.position + _l2.position + _l3.position + (_li != null ? _li.position : _l1.position)) * 0.25f;
            else if (_l1 != null)
                p = Vector3.Lerp(_l.position, _l1.position, 0.85f);
            else
                p = _l.position;
            var a = AjusteFoice.AjusteEsq();
            if (a != Vector3.zero && _l1 != null)
            {
                var dedos = (_l1.position - _l.position).normalized;
                // Here the back direction falls back to +right, and the cross product is taken in
                // the opposite order from the right hand. This mirrors the side axis between the
                // two hands.
                var costas = _lt != null ? Vector3.ProjectOnPlane(_lt.position - _l.position, dedos).normalized : _l.right;
                var lado = Vector3.Cross(dedos, costas).normalized;
                p += dedos * a.x + costas * a.y + lado * a.z;
            }
            return p;
        }

        /// <summary>
        /// The order matters: lookup, base pose, undo last frame's bones, mode weights,
        /// measurement, hand and body posing, smoothing, hand grip, then record. Gravar must run
        /// last so it captures every write.
        /// </summary>
        void LateUpdate()
        {
            if (AjusteFoice.CfgComprimento == null) return;
            if (!_procurou) Procurar();
            Aplicar();
            // On the back, Costas replaces all hand posing, and Restaurar and Gravar do not run.
            if (NasCostas) { Costas(); return; }
            // Desfaz o que foi escrito nos ossos no quadro anterior.
            if (_r == null || _l == null) return;
            Restaurar();
            // The floor on dt keeps the speed estimates in Filtrar, LaminaNoCorte and the
            // spin-rate code from dividing by zero.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            var player = _dono as Player;
            // Only a Player owner can count as attacking, and Golpes.AtaqueAtual must return an
            // attack.
            bool atacando = player != null && player.InAttack() && Golpes.AtaqueAtual(player) != null;
            bool especial = atacando && Golpes.Secundario(player) && !Golpes.Especial3;
            // The custom modes apply only to the local player.
            bool proprio = atacando && !especial && player == Player.m_localPlayer && Golpes.GiroAtivo;
            bool ceifada = proprio && Golpes.Ceifada;
            bool proprioTrilha = proprio && Golpes.Proprio && Golpe3.TemTrilha;
            // semMao frees the left hand for one-handed moves, unless Golpe3.CfgDuasMaos is true;
            // a null setting counts as false.
            bool semMao = (proprio && Golpes.Proprio && !Golpe3.Nossa || atacando && Golpes.UmaMao) && !(Golpe3.CfgDuasMaos?.Value ?? false);
            bool giro = especial || proprio && !Golpes.Ceifada && !Golpes.Proprio;
            // Each weight moves linearly toward its target. At 12 per second, a full change from 0
            // to 1 takes about 0.083 s; at 8 it takes 0.125 s.
            _pesoProp = Mathf.MoveTowards(_pesoProp, proprioTrilha ? 1f : 0f, 12f * dt);
            _pesoAtq = Mathf.MoveTowards(_pesoAtq, atacando ? 1f : 0f, 8f * dt);
            _pesoGiro = Mathf.MoveTowards(_pesoGiro, giro && AjusteFoice.CfgLaminaSegue.Value ? 1f : 0f, 8f * dt);
            _pesoCeifa = Mathf.MoveTowards(_pesoCeifa, ceifada ? 1f : 0f, 10f * dt);
            bool avanco = proprio && Golpes.Avanco;
            float u = 0f; // tempo no golpe, da animação atual
            if (_anim != null && atacando)
            {
                // During a transition, the incoming state's time is used. Clamping keeps looping
                // states, whose normalized time passes 1, at 1.
                var estado = _anim.IsInTransition(0) ? _anim.GetNextAnimatorStateInfo(0) : _anim.GetCurrentAnimatorStateInfo(0);
                u = Mathf.Clamp01(estado.normalizedTime);
            }
            // Torso-yaw measurement and the advance bookkeeping run only for the local player.
            if (player == Player.m_localPlayer) Medir(player, atacando, especial, avanco, u, dt);
            if (!semMao)
            {
                // The two-hand pose applies while the attack weight is above 0 and none of the
                // spin, scythe or Golpe3 modes is fully blended in.
                if (AjusteFoice.CfgDuasMaos.Value && _pesoAtq > 0.0f && _pesoGiro < 1.0f && _pesoCeifa < 1.0f && _pesoProp < 1.0f)
                {
                    var direita = PalmaDireita();
                    var esquerda = PalmaEsquerda();
                    var haste = esquerda - direita; var d = haste.magnitude;
                    // The handle is taken from palm to palm only when the palms are 0.05 to 0.9
                    // apart. Example: 0.4 is used, while 1.0 falls to the left-arm pull instead.
                    if (d > 0.05f && d < 0.9f)
                    {
                        haste /= d; var acima = transform.up;
                        // The palm-to-palm direction is flipped to match the model's up, so the
                        // blade end never swaps.
                        if (Vector3.Dot(haste, acima) < 0f) haste = -haste;
                        // The lower palm along the handle becomes the grip point. The model origin
                        // is placed CfgPegadaBaixo below it, blended by the attack weight.
                        var baixo = Vector3.Dot(direita, haste) <= Vector3.Dot(esquerda, haste) ? direita : esquerda;
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.FromToRotation(acima, haste) * transform.rotation, _pesoAtq);
                        transform.position = Vector3.Lerp(transform.position, baixo - haste * AjusteFoice.CfgPegadaBaixo.Value, _pesoAtq);
                    }
                    else if (AjusteFoice.CfgPuxarMao.Value)
                    {
                        // A point on the handle, CfgPegadaCima minus the hand gap above the
                        // origin, becomes the left-arm IK target. The pull fades out as spin or
                        // scythe weight rises.
                        var centro = transform.position + transform.up * (AjusteFoice.CfgPegadaCima.Value - AjusteFoice.CfgVaoMaosGiro.Value);
                        AjusteFoice.IKBraco(_lo, _lc, _l, centro, esquerda, _pesoAtq * (1f - _pesoGiro) * (1f - _pesoCeifa));
                    }
                }
            }
            // Spin mode needs the chest and both upper arms.
            if (_pesoGiro > 0f && _peito != null && _ro != null && _lo != null)
            {
                var up = _dono.transform.up;
                var centro = _peito.position;
                // Passo do tronco (ombro a ombro) e não a virada da mão.
                var radial = Vector3.ProjectOnPlane(Vector3.Cross(_ro.position - _lo.position, up), up);
                radial = radial.sqrMagnitude > 1e-4f ? radial.normalized : _dono.transform.forward;
                // A zeroed _radial (length under about 0.7) means spin just started, so both
                // stored directions restart from the current facing.
                if (_radial.sqrMagnitude < 0.5f) { _radial = radial; _radialAnt = radial; }
                // The change in facing, projected on the turning direction and divided by dt, is
                // the yaw rate in radians per second.
                float giroRad = Vector3.Dot(radial - _radialAnt, Vector3.Cross(up, _radialAnt)) / dt;
                // Exponential smoothing with a time constant of about 1/6 s.
                _sinal = Mathf.Lerp(_sinal, giroRad, 1f - Mathf.Exp(-6f * dt));
                // Hysteresis: the leading side flips only when the filtered rate passes ±1 rad/s
                // and holds between those limits.
                if (_sinal > 1f) _lado = 1f; else if (_sinal < -1f) _lado = -1f;
                _radialAnt = radial; _radial = Vector3.Slerp(_radial, radial, 1f - Mathf.Exp(-20f * dt)).normalized;
                // The tangent of the spin, signed by the leading side, gives the direction the
                // blade edge faces.
                var eixo = Vector3.Cross(up, _radial) * _lado;
                var frente = (_radial - eixo * 0.25f - up * 0.1f).normalized;
                var alvoLoc = centro + _radial * AjusteFoice.CfgAfastarGiro.Value + up * AjusteFoice.CfgAlturaGiro.Value;
                if (avanco)
                {
                    // w eases from 0 at u 0.6 to 1 at u 0.8. Example: u 0.7 gives InverseLerp 0.5,
                    // and SmoothStep keeps 0.5.
                    float w = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.8f, u));
                    if (w > 0f)
                    {
                        // The forward direction captured by Medir at the start of the advance, or
                        // the owner's forward if none was captured.
                        var frenteLanca = _frenteAvanco.sqrMagnitude > 0.5f ? _frenteAvanco : _dono.transform.forward;
                        var pezinho = (frenteLanca * 0.85f - up * 0.5f).normalized;
                        frente = Vector3.Slerp(frente, pezinho, w);
                        eixo = Vector3.Slerp(eixo, -up, w);
                        alvoLoc = Vector3.Lerp(alvoLoc, centro + frenteLanca * 0.3f - up * 0.2f, w);
                    }
                }
                // In non-special spins, the left hand becomes the low hand when Golpes.PesoGiro
                // exceeds 0.5.
                bool esquerdaLeva = !especial && Golpes.PesoGiro(_anim) > 0.5f;
                Segurar(frente, eixo, alvoLoc, esquerdaLeva, _pesoGiro, AjusteFoice.CfgGiroEspecial.Value);
            }
            else
            {
                // Clearing _radial makes the next spin re-initialise at the check above.
                _radial = Vector3.zero; _sinal = 0f; _lado = 1f;
            }
            // Scythe mode samples a hand path and handle direction from Ceifa at time _u. The
            // samples are expressed in the owner's frame.
            if (_pesoCeifa > 0f && _peito != null && _anim != null)
            {
                var estado = _anim.IsInTransition(0) ? _anim.GetNextAnimatorStateInfo(0) : _anim.GetCurrentAnimatorStateInfo(0);
                float uCeifa = Mathf.Clamp01(estado.normalizedTime);
                // A new sweep restarts the monotonic time.
                if (!_ceifando) { _ceifando = true; _u = 0f; }
                // O tempo só anda: voltar no ciclo fazia o mesmo passo
                // ser percorrido duas vezes.
                if (ceifada) _u = Mathf.Max(_u, uCeifa);
                var dono = _dono.transform;
                Ceifa.Amostra(_u, out var mao, out var corda);
                // Samples 0.03 ahead and 0.03 behind, clamped to 0..1, give the direction of
                // travel; only its part perpendicular to the handle is kept.
                Ceifa.Amostra(Mathf.Min(1f, _u + 0.03f), out _, out var antes);
                Ceifa.Amostra(Mathf.Max(0f, _u - 0.03f), out _, out var depois);
                var eixo = dono.TransformDirection(corda).normalized;
                var reta = Vector3.ProjectOnPlane(dono.TransformDirection(antes - depois), eixo);
                // When the travel is too small, the last side is kept; the very first one comes
                // from the owner's right.
                if (reta.sqrMagnitude > 1e-5f) _ladoCeifa = reta.normalized;
                else if (_ladoCeifa.sqrMagnitude < 0.5f) _ladoCeifa = Vector3.ProjectOnPlane(dono.right, eixo).normalized;
                float amp = AjusteFoice.CfgAmplitudeCeifada.Value;
                Torcer(eixo, mao, _pesoCeifa, dt);
                // The amplitude scales only the horizontal x and z of the hand offset. Example:
                // amp 1.5 on (0.2, 0.5, 0.4) gives (0.3, 0.5, 0.6).
                var cabeca = _peito.position + dono.TransformDirection(Vector3.Scale(mao, new Vector3(amp, 1f, amp)));
                Segurar(eixo, _ladoCeifa, cabeca, false, _pesoCeifa, AjusteFoice.CfgGiroCeifada.Value);
            }
            else if (!ceifada) { _ceifando = false; _ladoCeifa = Vector3.zero; _yawSuave = 0f; _leanSuave = 0f; }
            // Golpe 3 (Asgeir): a lâmina segue a trilha própria.
            if (_pesoProp > 0f && _hips != null && _anim != null)
            {
                var dono = _dono.transform;
                // A trilha foi medida numa perna de referência; a do dono muda a escala.
                float esc = 1f;
                if (_ul != null && _ll != null && _ft != null)
                {
                    // Thigh plus shank length, against the trail's reference leg, with a floor of
                    // 0.1. Example: 0.9 over 0.85 scales the hip offset by about 1.06.
                    float perna = (_ul.position - _ll.position).magnitude + (_ll.position - _ft.position).magnitude;
                    esc = perna / Mathf.Max(0.1f, Golpe3.Perna);
                }
                // This trail uses the animation time u directly, not the forward-only _u of the
                // scythe.
                Golpe3.Amostra(u, out var quadril, out var haste, out var lamina);
                var ladoProp = dono.rotation * haste;
                var origem = _hips.position + dono.rotation * (quadril * esc);
                Segurar(ladoProp, dono.rotation * lamina, origem, false, _pesoProp, AjusteFoice.CfgGiroCeifada.Value);
            }
            // Turning the feature off clears _temPonta, so turning it back on starts from a fresh
            // handle direction.
            if (AjusteFoice.CfgLaminaNoCorte.Value) LaminaNoCorte(dt, atacando); else _temPonta = false;
            // Smoothing is enabled only for plain attacks: not special, spin or scythe.
            Filtrar(dt, atacando && !especial && !giro && _pesoCeifa <= 0f);
            if (AjusteFoice.CfgMaosNaHaste.Value) Agarrar(atacando && !semMao, semMao);
            Gravar();
        }

        /// <summary>
        /// Measures the signed yaw step of the torso each frame, in degrees around the owner's up,
        /// and adds it to counters in Golpes. It also spreads the advance distance over the move.
        /// </summary>
        void Medir(Player p, bool atacando, bool especial, bool avanco, float u, float dt)
        {
            if (_ro == null || _lo == null) return; // esqueleto não encontrado
            var acima = _dono.transform.up;
            var radial = Vector3.ProjectOnPlane(Vector3.Cross(_ro.position - _lo.position, acima), acima);
            if (radial.sqrMagnitude < 1e-4f) return;
            radial.Normalize();
            // The first measurement has no previous facing, so its step is 0.
            float passo = _temFrente ? Vector3.SignedAngle(_frenteMed, radial, acima) : 0f;
            _frenteMed = radial; _temFrente = true;
            if (Mathf.Abs(passo) > 60f) passo = 0f; // troca de animação de um quadro para o outro
            // The AcumAtgeir counter is held within ±2000 degrees.
            if (atacando && especial && Golpes.PesoGiro(_anim) < 0.5f)
                Golpes.AcumAtgeir = Mathf.Clamp(Golpes.AcumAtgeir + passo, -2000f, 2000f);
            if (atacando && !especial && Golpes.Nivel(Golpes.AtaqueAtual(p)) == 1 && u > 0.45f)
                Golpes.AcumGolpe2 += passo;
            if (avanco && u > 0.1f && u < 0.7f)
                Golpes.AcumAtgeir = Mathf.Clamp(Golpes.AcumAtgeir + (Golpes.EspelharAvanco ? -passo : passo), -2000f, 2000f);
            if (avanco)
            {
                // The forward direction is frozen at the start of an advance, so the push does not
                // turn with the body.
                if (!_avancando) { _avancando = true; _uAnt = u; _frenteAvanco = _dono.transform.forward; }
                float f1 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.75f, _uAnt));
                float f2 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.75f, u));
                // Distance is added in proportion to the rise of a smoothstep over u 0.1 to 0.75.
                // A run from below 0.1 to above 0.75 therefore adds exactly CfgDistAvanco.
                // Example: u from 0.1 to 0.425 adds half.
                if (u > _uAnt) Golpes.AvancoPendente += _frenteAvanco * (Golpes.CfgDistAvanco.Value * (f2 - f1));
                // _uAnt never decreases, so a backward step in u adds nothing.
                _uAnt = Mathf.Max(_uAnt, u);
            }
            else { _avancando = false; _frenteAvanco = Vector3.zero; }
        }

        /// <summary>
        /// Puts back the animated rotation of every bone this component edits, unless something
        /// else wrote that bone this frame.
        /// </summary>
        void Restaurar()
        {
            if (_mex == null)
            {
                // Built once: null bones are dropped and duplicates removed, such as _peito being
                // the same bone as _chest.
                _mex = new[] { _ro, _rc, _r, _lo, _lc, _l, _spine, _chest, _peito }.Where(t => t != null).Distinct().ToArray();
                _bruto = new Quaternion[_mex.Length]; _escrito = new Quaternion[_mex.Length];
                // All components 9 can never equal a unit rotation. The first pass therefore keeps
                // each current rotation as the base.
                for (int i = 0; i < _mex.Length; i++) { _bruto[i] = _mex[i].localRotation; _escrito[i] = new Quaternion(9f, 9f, 9f, 9f); }
            }
            for (int i = 0; i < _mex.Length; i++)
            {
                var r = _mex[i].localRotation;
                // Exact equality with last frame's written value means no one wrote the bone
                // since, so the base is put back. Without this, edits would pile up frame after
                // frame.
                if (r.x == _escrito[i].x && r.y == _escrito[i].y && r.z == _escrito[i].z && r.w == _escrito[i].w)
                    _mex[i].localRotation = _bruto[i];
                else
                    _bruto[i] = r; // escrita por outro (animação da fonte ou o motor): nova base
            }
        }

        /// <summary>
        /// Records each edited bone's final rotation for Restaurar and the end-of-frame coroutine
        /// to compare.
        /// </summary>
        void Gravar()
        {
            if (_mex == null) return;
            for (int i = 0; i < _mex.Length; i++) _escrito[i] = _mex[i].localRotation;
        }

        /// <summary>
        /// One static yield instruction is shared by every instance, so no new one is allocated per
        /// frame.
        /// </summary>
        static readonly WaitForEndOfFrame _fim = new WaitForEndOfFrame();

        /// <summary>
        /// Each enable starts a new loop; Unity stops a behaviour's coroutines when it is disabled.
        /// </summary>
        void OnEnable() => StartCoroutine(FimDoQuadro());

        System.Collections.IEnumerator FimDoQuadro()
        {
            while (true)
            {
                yield return _fim;
                // With CfgCapa on, each bone still holding the written pose goes back to its base
                // after rendering. The next Restaurar then sees the base value and keeps it as the
                // base.
                if (_mex == null || !AjusteFoice.CfgCapa.Value) continue;
                for (int i = 0; i < _mex.Length; i++)
                {
                    // Skips bones destroyed since the list was built.
                    if (_mex[i] == null) continue;
                    var r = _mex[i].localRotation;
                    if (r.x == _escrito[i].x && r.y == _escrito[i].y && r.z == _escrito[i].z && r.w == _escrito[i].w)
                        _mex[i].localRotation = _bruto[i];
                }
            }
        }

        // Suavização de 1 euro em relação ao tronco.
        void Filtrar(float dt, bool ligar)
        {
            // Filtro de 1 euro (Casiez et al.) por posição e rotação, em relação
            // ao tronco: o fc mínimo é o CfgSuavizarMin, o fc sobe com a
            // velocidade (golpe rápido passa quase reto) e o CfgSuavizarVel
            // é o ganho. Entra e sai suavemente pelo peso.
            float Alfa(float fc) { float k = 1f / (2f * Mathf.PI * Mathf.Max(0.1f, fc)); return 1f / (1f + k / dt); }
            // Alfa returns 1/(1 + tau/dt) with tau = 1/(2π·fc). Example: fc 1 and dt 1/60 give tau
            // 0.159 and alpha about 0.095.
            if (_dono == null) return;
            var tr = _dono.transform;
            var r = Quaternion.Inverse(tr.rotation) * transform.rotation;
            // The pose is filtered in the owner's frame, so walking and turning pass through
            // unchanged and only motion against the body is smoothed.
            var p = tr.InverseTransformPoint(transform.position);
            bool ligado = ligar && AjusteFoice.CfgSuavizar.Value;
            _pesoFiltro = Mathf.MoveTowards(_pesoFiltro, ligado ? 1f : 0f, 6f * dt);
            // While off or on the first frame, the state follows the raw pose, so switching on
            // starts without a jump.
            if (!_fTem || _pesoFiltro <= 0f)
            {
                _fRot = r; _fPos = p; _fW = 0f; _fV = 0f;
                _fTem = true;
                return;
            }
            float v = AjusteFoice.CfgSuavizarVel.Value;
            _fW = Mathf.Lerp(_fW, Quaternion.Angle(_fRot, r) / dt, Alfa(8f));   // velocidade angular (deg/s), filtrada
            _fV = Mathf.Lerp(_fV, (p - _fPos).magnitude / dt, Alfa(8f));        // idem, linear
            float fc = AjusteFoice.CfgSuavizarMin.Value;
            // The cutoff rises with speed at 0.015·v per deg/s. Example: v 1 at 400 deg/s adds 6
            // Hz, so fast swings are barely delayed.
            _fRot = Quaternion.Slerp(_fRot, r, Alfa(fc + 0.015f * v * _fW));
            _fPos = Vector3.Lerp(_fPos, p, Alfa(fc + 3f * v * _fV));
            transform.rotation = tr.rotation * Quaternion.Slerp(r, _fRot, _pesoFiltro);
            transform.position = tr.TransformPoint(Vector3.Lerp(p, _fPos, _pesoFiltro));
        }

        // Gira uma mão pelos ângulos (x,y,z) em torno de eixos tirados do osso
        // do dedo e do polegar.
        static void GirarMao(Transform mao, Transform dedo, Transform polegar, Vector3 g)
        {
            // Does nothing without the hand or finger bone, or when all angles are zero.
            if (mao == null || dedo == null || g == Vector3.zero) return;
            var eixoY = (dedo.position - mao.position).normalized;
            var eixoZ = polegar != null ? Vector3.ProjectOnPlane(polegar.position - mao.position, eixoY).normalized : mao.right;
            var eixoX = Vector3.Cross(eixoY, eixoZ).normalized;
            // The X-axis turn applies first, then Z, then Y, all in world space, before the hand's
            // current rotation.
            var q = Quaternion.AngleAxis(g.x, eixoY) * Quaternion.AngleAxis(g.y, eixoZ) * Quaternion.AngleAxis(g.z, eixoX);
            mao.rotation = q * mao.rotation;
        }

        // Vira a lâmina para a direção do corte, medida pela velocidade angular da haste.
        void LaminaNoCorte(float dt, bool atacando)
        {
            // The handle is the model's up axis.
            var haste = transform.up;
            if (!_temPonta) { _temPonta = true; _hAnt = haste; _eixoCorte = Vector3.zero; _pesoCorte = 0f; return; }
            // Velocidade angular instantânea da haste; o eixo segue a velocidade e
            // só vira para o sentido oposto numa rajada.
            var cross = Vector3.Cross(_hAnt, haste);
            // The cross-product length is the sine of the step angle; asin limits one frame to
            // 90°. Example: 2° per frame at 60 fps gives 120 deg/s.
            float vel = Mathf.Asin(Mathf.Clamp(cross.magnitude, 0f, 1f)) * Mathf.Rad2Deg / dt;
            _hAnt = haste;
            if (atacando && vel > 80f)
            {
                var eixo = cross.normalized;
                // A new axis is adopted when none exists, or on a reversal faster than 250 deg/s.
                // Otherwise the axis eases only toward a new axis in the same hemisphere.
                if (_eixoCorte.sqrMagnitude < 0.5f || Vector3.Dot(eixo, _eixoCorte) < 0f && vel > 250f)
                    _eixoCorte = eixo;
                else
                    _eixoCorte = Vector3.Slerp(_eixoCorte, Vector3.Dot(eixo, _eixoCorte) < 0f ? _eixoCorte : eixo, 1f - Mathf.Exp(-10f * dt)).normalized;
            }
            // Sobe rápido, desce devagar.
            float alvo = atacando ? Mathf.Clamp01((vel - 80f) / 160f) : 0f;
            // The weight rises at 10 per second and falls at 3 per second.
            _pesoCorte = Mathf.MoveTowards(_pesoCorte, alvo, (alvo > _pesoCorte ? 10f : 3f) * dt);
            if (_eixoCorte.sqrMagnitude < 0.5f || _pesoCorte <= 0.01f) return;
            // Axis crossed with handle gives the direction the blade is moving. The blade's
            // forward, kept perpendicular to the handle, is turned toward it.
            var corte = Vector3.Cross(_eixoCorte, haste);
            if (corte.sqrMagnitude < 1e-4f) return;
            corte = Quaternion.AngleAxis(AjusteFoice.CfgGiroLaminaNoCorte.Value, haste) * corte.normalized;
            var frente = Vector3.ProjectOnPlane(transform.forward, haste);
            if (frente.sqrMagnitude < 1e-4f) return;
            var origem = transform.position;
            var delta = Quaternion.FromToRotation(frente.normalized, corte);
            transform.rotation = Quaternion.Slerp(Quaternion.identity, delta, _pesoCorte) * transform.rotation;
            transform.position = origem;
        }

        /// <summary>
        /// Turns and leans the torso bones toward the handle's horizontal direction, splitting the
        /// rotation across the spine.
        /// </summary>
        void Torcer(Vector3 haste, Vector3 maoLocal, float peso, float dt)
        {
            if (_ro == null || _lo == null) return;
            var dono = _dono.transform;
            var up = dono.up;
            var radial = Vector3.ProjectOnPlane(Vector3.Cross(_ro.position - _lo.position, up), up);
            if (radial.sqrMagnitude < 1e-4f) return;
            float curva = AjusteFoice.CfgTorcaoCeifada.Value;
            var ladoFora = Vector3.ProjectOnPlane(haste, up);
            // The target yaw is 80% of the angle from forward to the handle's horizontal
            // direction, clamped to ±CfgTorcaoCeifada. It is 0 when that horizontal part is
            // shorter than 0.2.
            float alvo = ladoFora.sqrMagnitude > 0.04f ? Mathf.Clamp(Vector3.SignedAngle(dono.forward, ladoFora, up) * 0.8f, -curva, curva) : 0f;
            float virada = Vector3.SignedAngle(dono.forward, radial, up);
            // The shortest signed angle from the current torso facing to the target, scaled by the
            // weight.
            float deficit = Mathf.DeltaAngle(virada, alvo) * peso;
            // A curvatura para trás vem da altura da mão na haste.
            float lean = Mathf.Lerp(-10f, 32f, Mathf.InverseLerp(0.3f, -0.35f, maoLocal.y)) * peso * AjusteFoice.CfgCurvarCeifada.Value;
            float sg = 1f - Mathf.Exp(-14f * dt);
            _yawSuave = Mathf.Lerp(_yawSuave, deficit, sg);
            _leanSuave = Mathf.Lerp(_leanSuave, lean, sg);
            // Distribui por toda a coluna: torcer num osso só reclinava o peito.
            int n = (_spine != null ? 1 : 0) + (_chest != null ? 1 : 0) + (_peito != null && _peito != _chest && _peito != _spine ? 1 : 0);
            if (n == 0) return;
            // The lean axis is horizontal and perpendicular to the already twisted facing.
            var eixoTronco = Vector3.Cross(up, Quaternion.AngleAxis(_yawSuave, up) * radial.normalized);
            // Each bone gets 1/n of the twist and lean, and the turns add up down the chain.
            var r = Quaternion.AngleAxis(_leanSuave / n, eixoTronco) * Quaternion.AngleAxis(_yawSuave / n, up);
            if (_spine != null) _spine.rotation = r * _spine.rotation;
            if (_chest != null) _chest.rotation = r * _chest.rotation;
            if (_peito != null && _peito != _chest && _peito != _spine) _peito.rotation = r * _peito.rotation;
        }

        /// <summary>
        /// Places the low hand at maoBaixo and the high hand further up the handle, moves the arms
        /// there, then fits the model to the hands by the weight.
        /// </summary>
        void Segurar(Vector3 haste, Vector3 lado, Vector3 maoBaixo, bool esquerdaLeva, float peso, float giroExtra)
        {
            // Clamping keeps the two hands between 0.1 and 0.8 apart.
            float vao = Mathf.Clamp(AjusteFoice.CfgVaoMaosGiro.Value, 0.1f, 0.8f); // nunca junto demais
            var maoAlta = maoBaixo + haste * vao;
            lado = Vector3.ProjectOnPlane(lado, haste);
            // If lado lies along the handle, the owner's forward is used instead.
            if (lado.sqrMagnitude < 1e-5f) lado = Vector3.ProjectOnPlane(_dono.transform.forward, haste);
            // The model's up goes along the handle and its forward along lado, then the extra yaw
            // is applied.
            var alvo = Quaternion.LookRotation(lado.normalized, haste) * Quaternion.AngleAxis(giroExtra, Vector3.up);
            // Centro das mãos: posição real da palma com IK, o alvo como estava.
            var centro = maoBaixo;
            if (AjusteFoice.CfgPuxarMao.Value)
            {
                AjusteFoice.IKBraco(_ro, _rc, _r, esquerdaLeva ? maoBaixo : maoAlta, PalmaDireita(), peso);
                AjusteFoice.IKBraco(_lo, _lc, _l, esquerdaLeva ? maoAlta : maoBaixo, PalmaEsquerda(), peso);
                // After IK, the lower hand's real palm becomes the anchor, so the model meets
                // where the hand ended up, not the unreached target.
                centro = esquerdaLeva ? PalmaDireita() : PalmaEsquerda();
            }
            // CfgCaboGiro sets the origin that far below the grip.
            var posLocal = centro - haste * AjusteFoice.CfgCaboGiro.Value;
            transform.rotation = Quaternion.Slerp(transform.rotation, alvo, peso);
            transform.position = Vector3.Lerp(transform.position, posLocal, peso);
        }

        /// <summary>
        /// Turns the hands, then pulls each arm onto the nearest point of the handle. The model
        /// pose is saved first and put back last, so it keeps the pose computed earlier in the
        /// frame.
        /// </summary>
        void Agarrar(bool atacando, bool soDireita = false)
        {
            if (_ro == null || _lo == null) return; // sem o ombro não há braço
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            GirarMao(_r, _r1, _rt, AjusteFoice.Graus(AjusteFoice.CfgGiroMaoDir));
            if (!soDireita) GirarMao(_l, _l1, _lt, AjusteFoice.Graus(AjusteFoice.CfgGiroMaoEsq));
            // Ponto da haste mais próximo da palma, dentro do trecho do cabo.
            float comp = AjusteFoice.CfgComprimento.Value;
            Vector3 Ponto(Vector3 palma)
            {
                // The projection is clamped between 0.05 and 0.7 of the length. Example: with
                // length 2, between 0.05 and 1.4.
                float k = Mathf.Clamp(Vector3.Dot(palma - pos, rot * Vector3.up), 0.05f, comp * 0.7f);
                return pos + rot * Vector3.up * k;
            }
            var alvoDir = Ponto(PalmaDireita());
            // The right arm always gets full weight.
            AjusteFoice.IKBraco(_ro, _rc, _r, alvoDir, PalmaDireita(), 1f);
            if (soDireita) { transform.SetPositionAndRotation(pos, rot); return; }
            var pEsq = PalmaEsquerda();
            var alvoEsq = Ponto(pEsq);
            float desloq = (alvoEsq - pEsq).magnitude; // quanto o IK mexe na palma
            // Left-arm weight fades with how far the palm must move. While attacking or with
            // CfgEsqParado it is full up to 0.4 and zero at 0.6; otherwise full up to 0.2 and zero
            // at 0.3. Example: 0.5 gives 0.5.
            float p = atacando || AjusteFoice.CfgEsqParado.Value ? Mathf.Clamp01((0.6f - desloq) / 0.2f) : Mathf.Clamp01((0.3f - desloq) / 0.1f);
            AjusteFoice.IKBraco(_lo, _lc, _l, alvoEsq, pEsq, p);
            transform.SetPositionAndRotation(pos, rot);
        }

        // Lâmina presa nas costas, alinhada ao tronco.
        void Costas()
        {
            // Needs the chest bone and the owner; otherwise it logs once and leaves the pose from
            // Aplicar.
            if (_peito == null || _dono == null)
            {
                if (!_logou) { _logou = true; Jotunn.Logger.LogWarning($"[CeifadoraObsidiana] Costas: peito {_peito != null}, dono {_dono != null}."); }
                return;
            }
            var dono = _dono.transform;
            var up = dono.up;
            var lado = dono.right;
            // Eixo do tronco: pescoço (ou cabeça) menos a coluna, ou o peito
            // sem coluna.
            Transform cabeca = _pescoco != null ? _pescoco : _cabeca;
            Transform baseHaste = _spine != null && _spine != _peito ? _spine : null;
            // The torso axis runs from neck (or head) down to spine. Failing that it runs from
            // head to chest, and otherwise it is the owner's up.
            if (cabeca != null && baseHaste != null && (cabeca.position - baseHaste.position).sqrMagnitude > 1e-4f)
            {
                up = (cabeca.position - baseHaste.position).normalized;
            }
            else if (cabeca != null)
            {
                if ((cabeca.position - _peito.position).sqrMagnitude > 1e-4f) up = (cabeca.position - _peito.position).normalized;
            }
            if (_ro != null && _lo != null)
            {
                var d = Vector3.ProjectOnPlane(_ro.position - _lo.position, up);
                // The side comes from the shoulder line, made perpendicular to the torso axis when
                // that line has length.
                if (d.sqrMagnitude > 1e-4f) lado = d.normalized;
            }
            var frente = Vector3.Cross(lado, up).normalized;
            float velocidade = _dono.GetVelocity().magnitude;
            // Parado, a lâmina se afasta do corpo.
            _pesoParado = Mathf.MoveTowards(_pesoParado, velocidade < 0.6f ? 1f : 0f, 2.5f * Mathf.Max(Time.deltaTime, 1e-4f));
            var inclinada = Quaternion.AngleAxis(AjusteFoice.CfgInclinacaoCostas.Value, frente) * up;
            var paraFora = Quaternion.AngleAxis(AjusteFoice.CfgParaForaCostas.Value * _pesoParado, lado);
            // The support point sits behind the chest, pushed further back by the idle distance,
            // and raised by CfgAlturaCostas.
            var apoio = _peito.position - frente * (AjusteFoice.CfgAfastarCostas.Value + AjusteFoice.CfgAfastarParado.Value * _pesoParado) + up * AjusteFoice.CfgAlturaCostas.Value;
            var base_ = apoio + inclinada * (AjusteFoice.CfgComprimento.Value * 0.3f);
            inclinada = paraFora * inclinada;
            // The point 0.3 of the length up the tilted axis stays fixed while the idle tilt
            // applies, so the blade swings about it.
            apoio = base_ - inclinada * (AjusteFoice.CfgComprimento.Value * 0.3f);
            var extremo = Vector3.ProjectOnPlane(lado, inclinada);
            if (extremo.sqrMagnitude < 1e-4f) extremo = -frente;
            transform.rotation = Quaternion.LookRotation(extremo.normalized, inclinada) * Quaternion.AngleAxis(AjusteFoice.CfgGiroCostas.Value, Vector3.up);
            // The origin sits half the length below the support point along the final axis.
            transform.position = apoio - inclinada * (AjusteFoice.CfgComprimento.Value * 0.5f);
            // This detail is logged at most once, and only when the first call did not already log
            // the warning.
            if (!_logou)
            {
                _logou = true;
                CeifadoraPlugin.Detalhe($"[CeifadoraObsidiana] Costas: presa ao tronco (pescoco {_pescoco != null}, ombros {_ro != null && _lo != null}), escala final {transform.lossyScale}.");
            }
        }
    }
}
