// Substituto do motor (UnityEngine): Transform com hierarquia real (posicao, rotacao e escala locais
// e do mundo, matrizes, Find de filho direto, SetParent mantendo ou nao a pose do mundo).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        [NonSerialized] Transform _pai;
        [NonSerialized] internal readonly List<Transform> Filhos = new List<Transform>();
        [NonSerialized] public Vector3 localPosition;
        [NonSerialized] Quaternion _rotLocal = Quaternion.identity;
        [NonSerialized] public Vector3 localScale = Vector3.one;

        public Quaternion localRotation { get => _rotLocal; set => _rotLocal = value.normalized; }
        public Transform parent => _pai;
        public void SetParent(Transform p, bool manterPoseDoMundo)
        {
            Vector3 pos = position, esc = lossyScale; Quaternion rot = rotation;
            bool antes = gameObject.activeInHierarchy;
            _pai?.Filhos.Remove(this);
            _pai = p;
            p?.Filhos.Add(this);
            if (manterPoseDoMundo)
            {
                rotation = rot; position = pos;
                var pe = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(esc.x / pe.x, esc.y / pe.y, esc.z / pe.z);
            }
            if (!antes && gameObject.activeInHierarchy) Motor.Ativou(gameObject);
        }
        public void SetSiblingIndex(int i)
        {
            if (_pai == null) return;
            _pai.Filhos.Remove(this);
            _pai.Filhos.Insert(Math.Min(i, _pai.Filhos.Count), this);
        }
        /// <summary>
        /// A name containing slashes matches nothing here, while Unity follows it as a path through
        /// descendants.
        /// </summary>
        public Transform Find(string nome)
        {
            foreach (var f in Filhos) if (f.name == nome) return f;
            return null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, _rotLocal, localScale);
                return _pai == null ? local : _pai.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _pai == null ? localPosition : _pai.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _pai == null ? value : _pai.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _pai == null ? _rotLocal : (_pai.rotation * _rotLocal).normalized;
            set => localRotation = _pai == null ? value : Quaternion.Inverse(_pai.rotation) * value;
        }
        /// <summary>Escala do mundo aproximada como no motor: produto das escalas locais.</summary>
        public Vector3 lossyScale => _pai == null ? localScale : Vector3.Scale(_pai.lossyScale, localScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }
}
