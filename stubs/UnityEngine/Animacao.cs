// Substituto do motor (UnityEngine): clipes com eventos e velocidade da raiz, controllers e
// overrides, o Animator que toca o clipe que um gatilho pede (eventos mandados aos componentes pelo
// nome, movimento da raiz, ossos do esqueleto humano) e o AssetBundle no formato texto deste substituto.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    /// <summary>
    /// Unlike Unity's enum, this one has no Trigger member.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }

    /// <summary>
    /// Only some of Unity's bones are listed, and their integer values differ from Unity's: Unity
    /// puts UpperChest after the finger bones. Only the names match.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, UpperChest,
        Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftThumbProximal, LeftIndexProximal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        RightThumbProximal, RightIndexProximal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal
    }

    public sealed class AnimationEvent
    {
        public float time, floatParameter;
        public string functionName, stringParameter;
        public int intParameter;
        public Object objectReferenceParameter;
        public SendMessageOptions messageOptions;
    }

    public sealed class AnimationClip : Object
    {
        AnimationEvent[] _eventos = new AnimationEvent[0];
        /// <summary>
        /// Here length and averageSpeed can be set. In Unity both are read-only and come from the
        /// clip's imported data.
        /// </summary>
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        /// <summary>
        /// In this stub this is always true. Unity reports whether the clip holds humanoid motion.
        /// </summary>
        public bool humanMotion => true;
        /// <summary>Velocidade da raiz (m/s, no espaco do personagem).</summary>
        public Vector3 averageSpeed { get; set; }
        public AnimationEvent[] events
        {
            get => (AnimationEvent[])_eventos.Clone();
            set => _eventos = value.OrderBy(e => e.time).ToArray();
        }
        protected internal override Object Clonar()
        {
            var c = (AnimationClip)base.Clonar();
            c._eventos = _eventos.Select(e => (AnimationEvent)e.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(e, null)).ToArray();
            return c;
        }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Estado de cada gatilho: o clipe que ele toca.</summary>
        public readonly Dictionary<string, AnimationClip> Estados = new Dictionary<string, AnimationClip>();
        public readonly List<AnimatorControllerParameter> Parametros = new List<AnimatorControllerParameter>();
        public AnimationClip Repouso;
        public virtual AnimationClip[] animationClips => Estados.Values.Prepend(Repouso).Where(c => c != null).Distinct().ToArray();
        internal virtual AnimationClip Resolver(AnimationClip c) => c;
        internal virtual RuntimeAnimatorController Base => this;
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> _trocas = new Dictionary<AnimationClip, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController(RuntimeAnimatorController ctrl) { runtimeAnimatorController = ctrl; name = ctrl.name; }

        internal override RuntimeAnimatorController Base => runtimeAnimatorController.Base;
        internal override AnimationClip Resolver(AnimationClip c)
        {
            c = runtimeAnimatorController.Resolver(c);
            return c != null && _trocas.TryGetValue(c, out var n) ? n : c;
        }
        public override AnimationClip[] animationClips => runtimeAnimatorController.animationClips.Select(Resolver).Distinct().ToArray();

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> lista)
        {
            lista.Clear();
            foreach (var c in runtimeAnimatorController.animationClips)
                lista.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, _trocas.TryGetValue(c, out var n) ? n : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> lista)
        {
            foreach (var p in lista)
                if (p.Value == null) _trocas.Remove(p.Key); else _trocas[p.Key] = p.Value;
        }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
        public int shortNameHash;
        public bool IsName(string nome) => shortNameHash == Animator.StringToHash(nome);
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    /// <summary>
    /// Toca um estado por vez, sem transicoes. O passo (entre Update e LateUpdate) avanca o clipe por
    /// dt x speed, manda cada evento cruzado aos componentes do proprio GameObject pelo nome do metodo,
    /// calcula deltaPosition pela velocidade da raiz (OnAnimatorMove) e poe os ossos na pose do clipe:
    /// a pose de ligacao e, num clipe de ataque, o tronco e o braco direito varrem de um lado ao outro.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        RuntimeAnimatorController _ctrl;
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        string _estado = "Idle";
        AnimationClip _clipe;
        float _t;
        Dictionary<HumanBodyBones, Transform> _ossos;
        Dictionary<Transform, Quaternion> _ligacao;
        public float speed = 1f;
        public Vector3 deltaPosition { get; private set; }

        public Animator() { Motor.Animar += Passo; }

        public static int StringToHash(string s)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in s ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _ctrl;
            set
            {
                _ctrl = value;
                _floats.Clear(); _ints.Clear(); _bools.Clear();
                foreach (var p in parameters)
                {
                    _floats[p.nameHash] = p.defaultFloat; _ints[p.nameHash] = p.defaultInt; _bools[p.nameHash] = p.defaultBool;
                }
                Tocar("Idle", _ctrl?.Base.Repouso);
            }
        }
        public AnimatorControllerParameter[] parameters => _ctrl?.Base.Parametros.ToArray() ?? new AnimatorControllerParameter[0];
        public float GetFloat(int h) => _floats.TryGetValue(h, out var v) ? v : 0f;
        public void SetFloat(int h, float v) => _floats[h] = v;
        public int GetInteger(int h) => _ints.TryGetValue(h, out var v) ? v : 0;
        public void SetInteger(int h, int v) => _ints[h] = v;
        public bool GetBool(int h) => _bools.TryGetValue(h, out var v) && v;
        public void SetBool(int h, bool v) => _bools[h] = v;

        /// <summary>Toca o estado do gatilho desde o inicio (o clipe passa pelo override).</summary>
        public void SetTrigger(string gatilho)
        {
            // Here a trigger starts its state at once, from time zero, when a state is stored
            // under the trigger's name. In Unity, SetTrigger only sets a trigger parameter, which
            // the state machine's transitions consume on a later update.
            if (_ctrl != null && _ctrl.Base.Estados.TryGetValue(gatilho, out var c)) Tocar(gatilho, c);
        }

        void Tocar(string estado, AnimationClip c)
        {
            _estado = estado; _clipe = c != null ? _ctrl.Resolver(c) : null; _t = 0f;
            if (_clipe != null) Eventos(-1f, 0f);
        }

        public bool isHuman => Osso(HumanBodyBones.Hips) != null;
        public Transform GetBoneTransform(HumanBodyBones o) => Osso(o);
        Transform Osso(HumanBodyBones o)
        {
            // Bones are found by matching Transform names to the enum names. Unity maps them
            // through the Avatar instead.
            if (_ossos == null)
            {
                _ossos = new Dictionary<HumanBodyBones, Transform>();
                var nomes = Enum.GetValues(typeof(HumanBodyBones)).Cast<HumanBodyBones>().ToDictionary(b => b.ToString());
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (nomes.TryGetValue(t.name, out var b) && !_ossos.ContainsKey(b)) _ossos[b] = t;
            }
            return _ossos.TryGetValue(o, out var r) ? r : null;
        }

        /// <summary>
        /// These give fixed values because this stub has no transitions and no next state. Unity
        /// reports blends that are in progress.
        /// </summary>
        public bool IsInTransition(int camada) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int camada) => new AnimatorStateInfo
        {
            normalizedTime = _clipe != null && _clipe.length > 0f ? _t / _clipe.length : 0f,
            shortNameHash = StringToHash(_estado)
        };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int camada) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int camada) =>
            _clipe != null ? new[] { new AnimatorClipInfo { clip = _clipe, weight = 1f } } : new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int camada) => new AnimatorClipInfo[0];

        void Eventos(float de, float ate)
        {
            var clipe = _clipe;
            foreach (var e in clipe.events)
            {
                if (e.time <= de || e.time > ate) continue;
                Enviar(e);
                if (_clipe != clipe || _destruido) return;
            }
        }

        void Enviar(AnimationEvent e)
        {
            foreach (var c in gameObject._comps.OfType<MonoBehaviour>().ToList())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == e.functionName && x.GetParameters().Length <= 1);
                // Components without a matching method are skipped without a message. Unlike
                // Unity, the event's messageOptions is ignored, so RequireReceiver logs no error.
                if (m == null) continue;
                var ps = m.GetParameters();
                object arg = ps.Length == 0 ? null
                    : ps[0].ParameterType == typeof(float) ? e.floatParameter
                    : ps[0].ParameterType == typeof(int) ? e.intParameter
                    : ps[0].ParameterType == typeof(string) ? e.stringParameter
                    : ps[0].ParameterType == typeof(AnimationEvent) ? (object)e : e.objectReferenceParameter;
                try { m.Invoke(c, ps.Length == 0 ? null : new[] { arg }); }
                catch (TargetInvocationException x) { throw x.InnerException ?? x; }
            }
        }

        void Passo(float dt)
        {
            if (_destruido || !isActiveAndEnabled || _clipe == null) { deltaPosition = Vector3.zero; return; }
            float passo = dt * speed, de = _t;
            _t += passo;
            var clipe = _clipe;
            Eventos(de, _t);
            // At its end, a non-looping clip goes back to the Idle state. In Unity, a state with
            // no exit transition holds its last frame.
            if (_clipe == clipe && _t >= clipe.length)
            {
                if (clipe.isLooping) _t -= clipe.length;
                else Tocar("Idle", _ctrl.Base.Repouso);
            }
            // Root motion here comes from the clip's constant averageSpeed. Unity samples the root
            // curves of the clip.
            deltaPosition = transform.rotation * (clipe.averageSpeed * passo);
            foreach (var c in gameObject._comps.OfType<MonoBehaviour>().ToList())
                c.GetType().GetMethod("OnAnimatorMove", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            Posar();
        }

        void Posar()
        {
            if (!isHuman) return;
            _ligacao ??= _ossos.Values.ToDictionary(t => t, t => t.localRotation);
            foreach (var p in _ligacao) p.Key.localRotation = p.Value;
            if (_estado == "Idle" || _clipe == null || _clipe.length <= 0f) return;
            float u = Mathf.Clamp01(_t / _clipe.length), varrida = 70f * Mathf.Cos(Mathf.PI * u);
            var tronco = Osso(HumanBodyBones.Spine);
            if (tronco != null) tronco.localRotation = Quaternion.AngleAxis(varrida, Vector3.up) * tronco.localRotation;
            var braco = Osso(HumanBodyBones.RightUpperArm);
            if (braco != null) braco.localRotation = Quaternion.AngleAxis(-40f * Mathf.Sin(Mathf.PI * u), Vector3.right) * braco.localRotation;
        }
    }

    /// <summary>
    /// Pacote no formato texto deste substituto: um clipe por linha, "nome comprimento velocidade"
    /// (velocidade da raiz para a frente, m/s). Os pacotes binarios do motor nao sao lidos.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly List<Object> _itens = new List<Object>();

        public static AssetBundle LoadFromFile(string arq)
        {
            try
            {
                var b = new AssetBundle { name = Path.GetFileName(arq) };
                foreach (var ln in File.ReadAllLines(arq))
                {
                    if (ln.Trim().Length == 0 || ln.StartsWith("#")) continue;
                    var t = ln.Trim().Split(' ');
                    if (t.Length < 3) return null;
                    var ci = CultureInfo.InvariantCulture;
                    b._itens.Add(new AnimationClip
                    {
                        name = string.Join(" ", t.Take(t.Length - 2)),
                        length = float.Parse(t[t.Length - 2], ci),
                        averageSpeed = new Vector3(0f, 0f, float.Parse(t[t.Length - 1], ci))
                    });
                }
                return b;
            }
            catch (Exception) { return null; }
        }

        public T[] LoadAllAssets<T>() where T : Object => _itens.OfType<T>().ToArray();
    }
}
