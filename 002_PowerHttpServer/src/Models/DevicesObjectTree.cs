/*
 * Mirrors an object tree into a serializable copy and gathers, for each node, the real devices
 * reachable from it. The constructor copies the whole source subtree first, and FillDevices then
 * walks that copy from the node it is called on down through every child. TreeItemCollection keeps
 * child-to-parent links by calling SetParent on each item inserted through its Add or indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PowerExt;

namespace PowerHttpServer.Models
{
    [DataContract]
    public class DevicesObjectTree: ObjectsTree
    {
        public DevicesObjectTree(ObjectsTree tree):base(tree.GetObject())
        {
            Devices = new List<DeviceModel>();
            // Each child is wrapped recursively, so the whole subtree is copied. A missing child
            // list becomes an empty list, so FillDevices can loop over it without a null check.
            childrens = tree?.childrens == null ? new List<DevicesObjectTree>() : tree.childrens.Select(c => new DevicesObjectTree(c)).ToList();
        }
        [DataMember]
        public List<DevicesObjectTree> childrens;
        [DataMember]
        public List<DeviceModel> Devices { get; set; }

        /// <summary> Заполнить устройства точек учета узла и всех дочерних узлов </summary>
        public void FillDevices()
        {
            var obj = GetObject();
            // An address node contributes all of its points, a point node contributes only itself,
            // and any other node contributes no points.
            var points = obj is acc_PostAdress ? ((acc_PostAdress)obj).acc_Points.ToList()
                : obj is acc_Point ? new List<acc_Point> { (acc_Point)obj } : new List<acc_Point>();
            foreach (var point in points)
                foreach (var ap in point.acc_AP_Resurss)
                    foreach (var dev_acc in ap.acc_Devicess)
                        if (dev_acc.real_device != null && !Devices.Any(d => d.id == dev_acc.real_device.Id_RealDevice))
                            Devices.Add(new DeviceModel(dev_acc.real_device, point));
            // Real devices attached directly to the address but not reached through any point are
            // added with the address's first point, or with null when the address has no points.
            if (obj is acc_PostAdress)
                foreach (var real in ((acc_PostAdress)obj).acc_RealDevices.Where(r => !Devices.Any(d => d.id == r.Id_RealDevice)).ToList())
                    Devices.Add(new DeviceModel(real, points.FirstOrDefault()));
            // Recursion fills every descendant, so calling this once on the root fills the whole
            // tree.
            foreach (var child in childrens)
                child.FillDevices();
        }
    }  

    [Serializable]
    public class TreeItemCollection : System.Collections.ObjectModel.Collection<ObjectsTree>
    {
        [NonSerialized]
        private ObjectsTree Parent;

        public TreeItemCollection(ObjectsTree objectsTree)
        {
            Parent = objectsTree;
        }
        
        /// <summary>
        /// This Add is declared on this type, so the parent is set only when it is called through a
        /// TreeItemCollection reference; AddRange goes through it item by item.
        /// </summary>
        public void Add(ObjectsTree item)
        {
            item.SetParent(Parent);
            base.Add(item);
        }

        public void AddRange(IEnumerable<ObjectsTree> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
        
        public new ObjectsTree this[int i]
        {
            get { return base[i]; }
            set
            {
                // A null item can be stored; it simply gets no parent.
                if (value != null)
                    value.SetParent(Parent);
                base[i] = value;
            }
        }

        public bool Contains(ObjectsTree item)
        {
            // Matching relies on the items' Equals override rather than on reference identity.
            return Items.Any(i => i.Equals(item));
        }
    }
}
