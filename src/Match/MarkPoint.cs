using System;
using RoR2;
using UnityEngine;

namespace LaneClash.Match
{
    /// <summary>
    /// UNA MARCA DEL DISEÑO DE UN MAPA: un nexo, una torreta, un spawn, un jefe o un
    /// punto del carril.
    ///
    /// Es lo que pone el administrador con lc_marcar entrando al mapa. Las marcas
    /// se van guardando al momento, así que el diseño queda hecho al terminar de marcar.
    /// </summary>
    [Serializable]
    internal class MarkPoint
    {
        /// <summary>
        /// Matched against the MapLayout kind constants. Kinds starting with deco_ are returned by
        /// MapAnchors.Decor.
        /// </summary>
        public string kind;
        public int lane;            // sólo para torretas y puntos del carril
        public Vector3 pos;  // la posición de los pies
        public float rot;
    }
}
