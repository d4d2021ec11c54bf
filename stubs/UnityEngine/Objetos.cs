// Substituto do motor (UnityEngine): objetos, hierarquia de GameObject/Transform, componentes e o
// laco de quadros que o hospedeiro chama (Motor.Quadro).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Unity's default here is 0.02 and it is a setting that frames do not change; in this stub
        /// it starts at 1/60 and Motor.Quadro overwrites it with each frame's dt.
        /// </summary>
        public static float fixedDeltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public class Object
    {
        static int _proximoId;
        int _id = ++_proximoId;
        internal bool _destruido;
        string _nome = "";
        public virtual string name { get => _nome; set => _nome = value; }

        public int GetInstanceID() => _id;

        static bool Vivo(Object o) => o is object && !o._destruido;
        public static implicit operator bool(Object o) => Vivo(o);
        public static bool operator ==(Object a, Object b) => Vivo(a) || Vivo(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && !Vivo(this);
        public override int GetHashCode() => _id;

        /// <summary>Copia rasa com nova identidade; tipos com estado proprio a estendem.</summary>
        protected internal virtual Object Clonar()
        {
            var c = (Object)MemberwiseClone();
            c._id = ++_proximoId;
            return c;
        }

        /// <summary>
        /// For a component, Unity copies the component's whole GameObject and returns the copy's
        /// component, while this overload only makes a memberwise copy of the object itself with a
        /// new id.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clonar();
        public static GameObject Instantiate(GameObject original, Transform pai) => original.Clonar(pai);

        /// <summary>
        /// Unity delays the actual destruction to the end of the current frame and refuses to
        /// destroy a Transform; in this stub destruction takes effect at once, and a Transform
        /// passed here is only marked destroyed.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Vivo(o)) return;
            if (o is Component c && !(o is Transform)) c.gameObject.RemoverComponente(c);
            else if (o is GameObject go) go.Destruir();
            else o._destruido = true;
        }
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> _todos = new List<GameObject>();
        internal readonly List<Component> _comps = new List<Component>();
        bool _ativo = true;
        public int layer;

        public GameObject(string nome)
        {
            name = nome;
            var t = new Transform();
            t.gameObject = this;
            _comps.Add(t);
            _todos.Add(this);
        }

        /// <summary>O primeiro objeto ativo com esse nome.</summary>
        public static GameObject Find(string nome) => _todos.FirstOrDefault(g => g.name == nome && g.activeInHierarchy);

        public Transform transform => (Transform)_comps[0];
        public bool activeInHierarchy => _ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating calls no OnDisable in this stub, unlike Unity, which calls it on each
        /// enabled script under the object.
        /// </summary>
        public void SetActive(bool v)
        {
            if (_ativo == v) return;
            bool antes = activeInHierarchy;
            _ativo = v;
            if (!antes && activeInHierarchy) Motor.Ativou(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo, true);
            c.gameObject = this;
            _comps.Add(c);
            if (activeInHierarchy) Motor.Acordar(c);
            return c;
        }

        internal void RemoverComponente(Component c)
        {
            if (!_comps.Remove(c)) return;
            Motor.Destruiu(c);
        }

        internal void Destruir()
        {
            foreach (Transform f in transform.Filhos.ToList()) f.gameObject.Destruir();
            foreach (var c in _comps.ToList()) Motor.Destruiu(c);
            transform.SetParent(null, false);
            _destruido = true;
            _todos.Remove(this);
        }

        public T GetComponent<T>() => _comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool inativos = false) => GetComponentsInChildren<T>(inativos).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool inativos = false)
        {
            var r = new List<T>();
            void Juntar(GameObject g)
            {
                if (!inativos && !g.activeInHierarchy) return;
                r.AddRange(g._comps.OfType<T>());
                foreach (var f in g.transform.Filhos) Juntar(f.gameObject);
            }
            Juntar(this);
            return r.ToArray();
        }
        /// <summary>
        /// Unity skips inactive GameObjects here by default; this stub searches every ancestor
        /// whether active or not.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Copia a hierarquia e os componentes; campos publicos e [SerializeField] sao copiados (os
        /// privados comecam do zero) e referencias a objetos de dentro da copia apontam para a copia.
        /// </summary>
        internal GameObject Clonar(Transform pai)
        {
            var mapa = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copia = CriarCopia(this, mapa);
            foreach (var par in mapa.ToList())
                if (par.Key is Component c) Copiador.CopiarCampos(c, (Component)par.Value, mapa);
            copia.transform.SetParent(pai, false);
            if (copia.activeInHierarchy) Motor.Ativou(copia);
            return copia;
        }

        static GameObject CriarCopia(GameObject g, Dictionary<object, object> mapa)
        {
            // Unity appends "(Clone)" to the name of the root copy; in this stub every copy keeps
            // the original name unchanged.
            var n = new GameObject(g.name) { layer = g.layer, _ativo = g._ativo };
            mapa[g] = n;
            mapa[g.transform] = n.transform;
            var t = n.transform;
            t.localPosition = g.transform.localPosition; t.localRotation = g.transform.localRotation; t.localScale = g.transform.localScale;
            foreach (var c in g._comps.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = n;
                n._comps.Add(nc);
                mapa[c] = nc;
            }
            foreach (var f in g.transform.Filhos) CriarCopia(f.gameObject, mapa).transform.SetParent(t, false);
            return n;
        }
    }

    /// <summary>Copia de campos como a serializacao do motor: publicos e [SerializeField].</summary>
    internal static class Copiador
    {
        const BindingFlags Campos = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static IEnumerable<FieldInfo> Serializados(Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(Campos | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        yield return f;
        }

        internal static void CopiarCampos(object de, object para, Dictionary<object, object> mapa)
        {
            foreach (var f in Serializados(de.GetType()))
                f.SetValue(para, Copiar(f.GetValue(de), mapa));
        }

        static object Copiar(object v, Dictionary<object, object> mapa)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (mapa.TryGetValue(v, out var ja)) return ja;
            if (v is Object || v is Delegate) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copiar(a.GetValue(i), mapa), i);
                return n;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) n.Add(Copiar(e, mapa));
                return n;
            }
            if (!v.GetType().IsSerializable) return v;
            var c = RuntimeHelpers.GetUninitializedObject(v.GetType());
            mapa[v] = c;
            foreach (var f in v.GetType().GetFields(Campos))
                if (!f.IsNotSerialized) f.SetValue(c, Copiar(f.GetValue(v), mapa));
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        /// <summary>O nome do componente e o do seu GameObject.</summary>
        public override string name => gameObject?.name ?? "";
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool inativos = false) => gameObject.GetComponentInChildren<T>(inativos);
        public T[] GetComponentsInChildren<T>(bool inativos = false) => gameObject.GetComponentsInChildren<T>(inativos);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _habilitado = true;
        public bool enabled
        {
            get => _habilitado;
            set
            {
                // Setting false calls no OnDisable in this stub, unlike Unity.
                if (_habilitado == value) return;
                _habilitado = value;
                if (value && gameObject.activeInHierarchy && this is MonoBehaviour m) Motor.Habilitou(m);
            }
        }
        public bool isActiveAndEnabled => _habilitado && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Dono;
        internal IEnumerator Rotina;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _acordou, _comecou;
        public Coroutine StartCoroutine(IEnumerator rotina)
        {
            var c = new Coroutine { Dono = this, Rotina = rotina };
            Motor.Continuar(c);
            return c;
        }
    }

    /// <summary>
    /// O laco de quadros: o hospedeiro chama Quadro(dt). Ordem: FixedUpdate, Update, o passo dos
    /// Animators (eventos e movimento da raiz), LateUpdate, Desenhar e as rotinas em WaitForEndOfFrame; em
    /// cada etapa os scripts seguem o DefaultExecutionOrder.
    /// </summary>
    public static class Motor
    {
        static readonly List<MonoBehaviour> _vivos = new List<MonoBehaviour>();
        static readonly List<Coroutine> _fimDoQuadro = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> _metodos = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Passo dos Animators, entre Update e LateUpdate.</summary>
        internal static event Action<float> Animar;
        /// <summary>Onde o motor desenharia: depois dos LateUpdate, antes das rotinas do fim do quadro.</summary>
        public static event Action Desenhar;

        static MethodInfo Metodo(Type t, string nome)
        {
            if (!_metodos.TryGetValue((t, nome), out var m))
            {
                for (var b = t; m == null && b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                    m = b.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _metodos[(t, nome)] = m;
            }
            return m;
        }

        static void Chamar(MonoBehaviour m, string nome)
        {
            // Unity logs an exception thrown by a script callback and goes on with the other
            // scripts; here it propagates out of the caller, such as Motor.Quadro, and the
            // remaining calls of that frame are skipped.
            try { Metodo(m.GetType(), nome)?.Invoke(m, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        static readonly Dictionary<Type, int> _ordens = new Dictionary<Type, int>();
        static int Ordem(MonoBehaviour m)
        {
            if (!_ordens.TryGetValue(m.GetType(), out var o))
                _ordens[m.GetType()] = o = m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Acordar(Component c)
        {
            if (!(c is MonoBehaviour m) || m._acordou) return;
            m._acordou = true;
            _vivos.Add(m);
            Chamar(m, "Awake");
            if (m.enabled && !m._destruido) Chamar(m, "OnEnable");
        }

        internal static void Ativou(GameObject g)
        {
            foreach (var m in g.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!m._acordou) Acordar(m);
                else if (m.enabled) Chamar(m, "OnEnable");
            }
        }

        internal static void Habilitou(MonoBehaviour m)
        {
            if (!m._acordou) Acordar(m); else Chamar(m, "OnEnable");
        }

        internal static void Destruiu(Component c)
        {
            if (c._destruido) return;
            c._destruido = true;
            // Unity calls OnDisable on an enabled script before OnDestroy; this stub calls only
            // OnDestroy.
            if (c is MonoBehaviour m && _vivos.Remove(m)) Chamar(m, "OnDestroy");
        }

        internal static void Continuar(Coroutine c)
        {
            if (c.Dono._destruido || !c.Rotina.MoveNext()) return;
            if (c.Rotina.Current is WaitForEndOfFrame) _fimDoQuadro.Add(c);
            else throw new NotSupportedException("Rotina: so WaitForEndOfFrame e suportado.");
        }

        static List<MonoBehaviour> Ativos() =>
            _vivos.Where(m => !m._destruido && m.enabled && m.gameObject.activeInHierarchy).OrderBy(Ordem).ToList();

        static void Etapa(string nome)
        {
            foreach (var m in Ativos())
            {
                if (m._destruido || !m.isActiveAndEnabled) continue;
                if (!m._comecou) { m._comecou = true; Chamar(m, "Start"); if (m._destruido || !m.enabled) continue; }
                Chamar(m, nome);
            }
        }

        /// <summary>Um quadro de dt segundos (com um passo fisico do mesmo tamanho).</summary>
        public static void Quadro(float dt)
        {
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            Time.unscaledTime += dt;
            Etapa("FixedUpdate");
            Etapa("Update");
            Animar?.Invoke(dt);
            Etapa("LateUpdate");
            Desenhar?.Invoke();
            var fim = _fimDoQuadro.ToList();
            _fimDoQuadro.Clear();
            foreach (var c in fim)
                if (!c.Dono._destruido && c.Dono.gameObject.activeInHierarchy) Continuar(c);
        }
    }
}
