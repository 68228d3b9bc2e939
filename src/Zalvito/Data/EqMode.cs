/*
 * Holds one equaliser preset: the id sent to the device, a display name, its node list and a type.
 * Type is fixed at construction, and listNodes starts empty.
 */
using System;
using System.Collections.Generic;

namespace Zalvito.Data
{
    public class EqMode
    {
        public string Name;
        public List<Node> listNodes = new List<Node>();

        public float MasterGain { get; set; }
        public EqType Type { get; private set; }
        public int id;

        public EqMode(int id, string name, EqType eqType)
        {
            this.id = id;
            Name = name;
            Type = eqType;
        }
    }
}
