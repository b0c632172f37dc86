/*
 * Builds data-contract models for an HTTP layer from database entities: an object type with the
 * parameters a user may read, an object with parameter values, and trees of postal addresses and
 * points. ObjectTypeModel loads the type and its readable parameters. ObjectModel reuses that list
 * and wraps each chosen parameter in a ParamValue, which queries param_data rows. ObjectsTree
 * builds address hierarchies by walking child collections (FillTree) or parent links (AddLeaf) and
 * merges them with InsertTree; DataTree copies an ObjectsTree and flattens it into Data records.
 * Tree merging and lookup rely on Equals, which compares the wrapped entity's runtime type and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PowerExt;
using SQLDriver2.DravonexDataModelCode;
using SQLDriver2;
using DevExpress.Xpo;
using user_accounts = SQLDriver2.user_accounts;

namespace PowerHttpServer.Models
{
    [DataContract]
    public class ObjectTypeModel
    {
        [DataMember]
        public int type_id { get; set; }
        /// <summary>
        /// Has no DataMember, so DataContractSerializer leaves it out; ToString returns it.
        /// </summary>
        public string name { get; set; }
        [DataMember]
        public List<ObjectParameter> parameters { get; set; }


        /// <summary>
        /// Looks up the type row by id and leaves name empty when none matches. It then keeps every
        /// parameters row of that type for which CanRead(user) is true. The type id is stored as
        /// given even when no row exists.
        /// </summary>
        public ObjectTypeModel(int typeid, dbPowerv2 db, user_accounts user)
        {
            type_id = typeid;
            var type = db.QueryInTransaction<objects_types>()
                .FirstOrDefault(t => t.id_type == typeid);
            name = type == null ? "" : type.name;

            parameters = new List<ObjectParameter>();
            var queryParams = db.QueryInTransaction<parameters>();
            // The type filter is part of the query; CanRead runs on each row as the results are
            // enumerated.
            foreach (var p in queryParams.Where(p => p.object_type.id_type == typeid))
                if (p.CanRead(user))
                    parameters.Add(new ObjectParameter(p));
        }

        public override string ToString()
        {
            return name;
        }

    }

    /// <summary>
    /// The base constructor fills base.parameters first; each constructor here then picks from that
    /// list and wraps each pick with its values.
    /// </summary>
    [DataContract]
    public class ObjectModel : ObjectTypeModel
    {
        private objects current;
        [DataMember]
        public long object_id
        {
            get { return current.id_object; }
        }
        [DataMember]
        public new List<ParamValue> parameters { get; set;}

        /// <summary>
        /// The entity's session is cast to dbPowerv2, so a session of any other type throws
        /// InvalidCastException before any query runs. Only parameters whose type, trimmed and
        /// lower-cased, equals "constant" are kept, so " Constant " matches. Each one carries just
        /// its latest value.
        /// </summary>
        public ObjectModel(objects obj, user_accounts user)
            : base(obj.object_type.id_type, (dbPowerv2)obj.Session, user)
        {
            current = obj;

            parameters = base.parameters
                .Where(p => p.type.ToLower().Trim() == "constant")
                .Select(p => new ParamValue(current, p.current))
                .ToList();
        }
        /// <summary>
        /// Keeps "updated" parameters instead and loads every value between beg and end, using the
        /// range rules of the four-argument ParamValue constructor.
        /// </summary>
        public ObjectModel(objects obj, user_accounts user, DateTime beg, DateTime end)
            : base(obj.object_type.id_type, (dbPowerv2)obj.Session, user)
        {
            current = obj;
            parameters = base.parameters
                .Where(p => p.type.ToLower().Trim() == "updated")
                .Select(p => new ParamValue(current, p.current, beg, end))
                .ToList();
        }
    }


    [DataContract]
    public class ObjectParameter
    {
        /// <summary>
        /// Every serialized property reads this entity on each access, so they reflect its current
        /// state rather than a snapshot.
        /// </summary>
        public parameters current;


        [DataMember]
        public long parameter_id { get { return current.id_parameter; } }
        [DataMember]
        public string name { get { return current.name_param; } }
        [DataMember]
        public string unit { get { return current.unit ?? ""; } }
        /// <summary>
        /// unit and type map null to "", so the ToLower().Trim() in ObjectModel cannot hit a null.
        /// </summary>
        [DataMember]
        public string type { get { return current.type_param ?? ""; } }

        public ObjectParameter(parameters obj_param)
        {
            current = obj_param;
        }

    }

    [DataContract]
    public class ParamValue : ObjectParameter
    {
        [DataMember]
        public List<ParamData> values { get; private set; }

        /// <summary>
        /// Sorts the object's rows for this parameter by datetime and takes the last one. values
        /// therefore holds at most one entry, the newest reading, with a null Value sent as "".
        /// With no rows the list stays empty.
        /// </summary>
        public ParamValue(objects obj, parameters obj_param)
            : base(obj_param)
        {
            var query = obj.Session.QueryInTransaction<param_data>()
                 .Where(d => d.Object == obj && d.Parameter == obj_param)
                 .OrderBy(d => d.datetime);
            var dt = query.LastOrDefault();

            values = new List<ParamData>();
            if (dt != null)
            {
                ParamData pd = new ParamData { date = dt.datetime, value= dt.Value ?? "", };
                values.Add(pd);
            }
        }
        public ParamValue(objects obj, parameters obj_param, DateTime beg, DateTime end)
            : base(obj_param)
        {
            // Moving the end to midnight after its own date makes a date-only end cover that whole
            // day. An end of day D at 15:00 becomes D+1 at 00:00. An end on the last representable
            // day makes AddDays throw ArgumentOutOfRangeException. An end of DateTime.MinValue
            // stays, meaning no upper bound.
            if (end > DateTime.MinValue)
                end = end.Date.AddDays(1);
            var query = obj.Session.QueryInTransaction<param_data>()
                 .Where(d => d.Object == obj && d.Parameter == obj_param)
                 .OrderBy(d => d.datetime);

            // Stays null while no bound applies; each bound is stacked on whatever query has been
            // built so far.
            IQueryable<param_data> queryDates = null; 

            values = new List<ParamData>();
            // beg is inclusive, and DateTime.MinValue means no lower bound. Example: beg 1 Mar
            // 00:00 and end 3 Mar 10:00 give rows from 1 Mar 00:00 through 4 Mar 00:00 inclusive,
            // because end was moved and the test is <=.
            if (beg > DateTime.MinValue)
                queryDates = query.Where(r => r.datetime >= beg);
            if (end > DateTime.MinValue)
                queryDates = (queryDates ?? query).Where(r => r.datetime <= end);

            // With both bounds at DateTime.MinValue, every row for this object and parameter is
            // returned.
            if (queryDates == null)
                queryDates = query;
            // Enumeration runs the query. Rows arrive oldest first, and null values become "".
            foreach (var dt in queryDates)
            {
                ParamData pd = new ParamData { date = dt.datetime, value= dt.Value ?? "", };
                values.Add(pd);
            }


        }
    }

    /// <summary>
    /// One reading copied out of a param_data row, so the model holds no reference to the entity.
    /// </summary>
    public struct ParamData
    {
        public DateTime date { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// A tree of Data nodes built from an address, a point or a whole ObjectsTree. Children live in
    /// a DataTreeCollection that sets each child's parent. childrens returns a fresh list on every
    /// read.
    /// </summary>
    [DataContract]
    public class DataTree : Data
    {
        private DataTreeCollection Items;
        private DataTree Parent = null;
        [DataMember]
        public List<DataTree> childrens { get { return Items.ToList(); } }

        /// <summary>
        /// Given an ObjectsTree, the node takes the tree's wrapped object as its own and converts
        /// each child recursively, copying the whole subtree. id and Name then come from the
        /// unwrapped object. An address also supplies its coordinates, with null becoming 0, and
        /// its level type name. Anything other than an address or a point gets id -1 and an empty
        /// Name.
        /// </summary>
        public DataTree(Object obj)
        {
            Items = new DataTreeCollection(this);
            // Each node starts with its own empty list, but Data copies made by ToList share this
            // same list instance.
            data = new List<CustomerDataModel>();
            _Object = obj;
            if (_Object is acc_PostAdress)
                Item_Type = "address";
            else if (_Object is ObjectsTree)
            {
                ObjectsTree tree = _Object as ObjectsTree;
                _Object = tree.GetObject();
                if (tree.childrens != null)
                    foreach (ObjectsTree o in tree.childrens)
                    {
                        Items.Add(new DataTree(o));
                    }
            }
            else
                Item_Type = "";

            if (_Object is acc_PostAdress)
            {
                id = ((acc_PostAdress)_Object).Id_PostAdress;
            Name = ((acc_PostAdress)_Object).Name;
            latitude = ((acc_PostAdress)_Object).Latitude ?? 0;
            longitude = ((acc_PostAdress)_Object).Longitude ?? 0;
            address_type = ((acc_PostAdress)_Object).LevelType_Id == null ? "" : ((acc_PostAdress)_Object).LevelType_Id.Name;
            }
            else if (_Object is acc_Point)
            {
                id = ((acc_Point)_Object).Id_acc_point;
                Name = ((acc_Point)_Object).Name;
            }
            else
            {
                id = -1;
                Name = "";
            }
        }

        public DataTree GetParent() { return Parent; }
        public void SetParent(DataTree item)
        {
            Parent = item;
        }

        /// <summary>
        /// Merges curr into this node only when both wrap objects of the same runtime type with the
        /// same id, and returns false otherwise. Each child of curr with no match here is added
        /// under this node, which resets its parent. A child that matches an existing one is merged
        /// into it recursively, so shared ancestors appear only once.
        /// </summary>
        public bool InsertTree(DataTree curr)
        {
            if (!this.Equals(curr)) return false;
            foreach (DataTree item in curr.Items)
            {
                if (!this.Items.Contains(item))
                    this.Items.Add(item);
                else
                {
                    // Contains has just succeeded, so FirstOrDefault finds the match and pnt is
                    // not null.
                    var pnt = this.Items.FirstOrDefault(i => i.Equals(item));
                    pnt.InsertTree(item);
                }
            }

            return true;
        }

        /// <summary>
        /// Goes through DataTreeCollection.Add, so pnt's parent becomes this node.
        /// </summary>
        public void Add(DataTree pnt)
        {

            Items.Add(pnt);

        }
        /// <summary>
        /// Depth-first search in preorder that returns the first node with that id. Only the id is
        /// compared, so an address and a point with equal ids are not told apart.
        /// </summary>
        public DataTree GetTreeById(int id)
        {
            if (id == this.id)
                return this;

            if (childrens == null) return null;
            foreach (var item in childrens)
            {
                DataTree t = item.GetTreeById(id);
                if (t != null)
                    return t;
            }

            return null;
        }
        public List<acc_PostAdress> ToAddressList()
        {
            var lst = new List<acc_PostAdress>();
            // Only nodes holding an acc_PostAdress are listed; a root wrapping a string and points
            // are skipped.
            if (GetObject() is acc_PostAdress)
                lst.Add((acc_PostAdress)GetObject());

            if (childrens != null)
                lst.AddRange(childrens.SelectMany(c => c.ToAddressList()));
            return lst;

        }
        /// <summary>
        /// Flattens only this node and its direct children into Data copies. Grandchildren are left
        /// out, unlike ToAddressList, which walks every depth.
        /// </summary>
        public List<Data> ToList()
        {
            var lst = new List<Data>();
            lst.Add(new Data(this));

            if (childrens != null)
                lst.AddRange(childrens.Select(c => new Data(c)).ToList());
            return lst;

        }
    }

    /// <summary>
    /// A flat, serializable copy of a tree node. Item_Type and the wrapped object are not
    /// DataMembers, so they are not serialized.
    /// </summary>
    [DataContract]
    public class Data
    {
        public string Item_Type;
        [DataMember]
        public int id;
        [DataMember]
        public string Name;
        [DataMember]
        public string address_type;
        [DataMember]
        public double latitude;
        [DataMember]
        public double longitude;
        [DataMember]
        public List<CustomerDataModel> data;
        protected object _Object = null;
        public Data() { }
        public Data(DataTree dataTree)
        {
            _Object = dataTree._Object;
            Item_Type = dataTree.Item_Type;
            id = dataTree.id;
            Name = dataTree.Name;
            address_type = dataTree.address_type;
            latitude = dataTree.latitude;
            longitude = dataTree.longitude;
            data = dataTree.data;
        }

        public object GetObject()
        { return _Object; }
        /// <summary>
        /// Two items are equal when their wrapped objects have the same runtime type and their id
        /// fields match. A node whose own object is null never equals anything.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Data))
                return false;
            Data item = obj as Data;
            if (_Object == null || _Object.GetType() != item.GetObject().GetType())
                return false;

            if (item.id != id)
                return false;

            return true;
        }

    }

    /// <summary>
    /// Points the parent of each added or assigned child at the owning node. These members hide
    /// Collection&lt;DataTree&gt; methods rather than override them, so they apply only when called
    /// through a DataTreeCollection reference. Parent is NonSerialized, so binary serialization
    /// does not follow the link back up.
    /// </summary>
    [Serializable]
    public class DataTreeCollection : System.Collections.ObjectModel.Collection<DataTree>
    {
        [NonSerialized]
        private DataTree Parent;

        public DataTreeCollection(DataTree objectsTree)
        {
            Parent = objectsTree;
        }

        public new void Add(DataTree item)
        {
            item.SetParent(Parent);
            base.Add(item);
        }

        public void AddRange(IEnumerable<DataTree> items)
        {
            foreach (DataTree it in items)
                Add(it);
        }

        public new DataTree this[int i]
        {
            get
            {
                return base[i];
            }
            set
            {
                if (value != null)
                    value.SetParent(Parent);
                base[i] = value;
            }
        }


        /// <summary>
        /// Tests membership with Data.Equals, by type and id, rather than by reference. This lets
        /// InsertTree recognise the same entity in a separately built tree.
        /// </summary>
        public new bool Contains(DataTree item)
        {
            return Items.Any(i => i.Equals(item));
        }

    }

    /// <summary>
    /// An address hierarchy node that wraps an acc_PostAdress, an acc_Point or, at the root, any
    /// other object such as a string. Children are held in Items and mirrored into the serialized
    /// childrens list, which Add and InsertTree rebuild as a new list each time.
    /// </summary>
    [DataContract]
    public class ObjectsTree
    {
        private TreeItemCollection Items;
        private ObjectsTree Parent = null;
        object _Object = null;
        public string Item_Type;
        [DataMember]
        public int id;
        [DataMember]
        public string Name;
        [DataMember]
        public string address_type;
        [DataMember]
        public double latitude;
        [DataMember]
        public double longitude;

        [DataMember]
        public List<ObjectsTree> childrens;

        /// <summary>
        /// An address fills id, Name, coordinates (null as 0) and its level type name, and a point
        /// fills id and Name. Any other object gives id -1, an empty Name and an empty Item_Type,
        /// which is how AddLeaf recognises a root.
        /// </summary>
        public ObjectsTree(Object obj)
        {
            Items = new TreeItemCollection(this);
            _Object = obj;
            childrens = new List<ObjectsTree>();
            if (_Object is acc_PostAdress)
                Item_Type = "address";
            else if (_Object is acc_Point)
                Item_Type = "point";
            else
                Item_Type = "";

            if (_Object is acc_PostAdress)
            {
                id = ((acc_PostAdress)_Object).Id_PostAdress;
                Name = ((acc_PostAdress)_Object).Name;
                latitude = ((acc_PostAdress)_Object).Latitude ?? 0;
                longitude = ((acc_PostAdress)_Object).Longitude ?? 0;
                address_type = ((acc_PostAdress)_Object).LevelType_Id == null ? "" : ((acc_PostAdress)_Object).LevelType_Id.Name;
            }
            else if (_Object is acc_Point)
            {
                id = ((acc_Point)_Object).Id_acc_point;
                Name = ((acc_Point)_Object).Name;
            }
            else
            {
                id = -1;
                Name = "";
            }
        }

        public ObjectsTree GetParent() { return Parent; }
        public void SetParent(ObjectsTree item) { Parent = item; }

        public object GetObject() { return _Object; }
        public override bool Equals(object obj)
        {
            if (!(obj is ObjectsTree))
                return false;
            ObjectsTree item = obj as ObjectsTree;
            if (_Object == null || _Object.GetType() != item.GetObject().GetType())
                return false;

            if (item.id != id)
                return false;

            return true;
        }

        /// <summary>
        /// Recursively adds a node for every address in each address's acc_PostAdressCollection,
        /// descending until an address has none. Nodes for other objects get no children.
        /// </summary>
        public void FillTree()
        {
            if (GetObject() is acc_PostAdress)
            {
                acc_PostAdress pnt = GetObject() as acc_PostAdress;
                foreach (acc_PostAdress p in pnt.acc_PostAdressCollection)
                {
                    var c = new ObjectsTree(p);
                    Add(c);
                    c.FillTree();
                }
            }
        }

        /// <summary>
        /// When Equals holds, merges curr's children into this node, recursing into children that
        /// already exist. It then rebuilds childrens from Items so the serialized list matches.
        /// </summary>
        public bool InsertTree(ObjectsTree curr)
        {
            if (!this.Equals(curr)) return false;
            foreach (ObjectsTree item in curr.childrens)
            {
                if (!this.Items.Contains(item))
                    this.Items.Add(item);
                else
                {
                    var pnt = this.Items.FirstOrDefault(i => i.Equals(item));
                    pnt.InsertTree(item);
                }
            }

            childrens = Items.ToList();
            return true;
        }

        /// <summary>
        /// A null pnt is skipped, but childrens is still rebuilt.
        /// </summary>
        public void Add(ObjectsTree pnt)
        {
            if (pnt != null)
                Items.Add(pnt);
            childrens = Items.ToList();

        }

        /// <summary>
        /// Lists every address in the subtree in preorder. Nodes holding other objects add nothing
        /// themselves, but their children are still visited.
        /// </summary>
        public List<acc_PostAdress> ToList()
        {
            var lst = new List<acc_PostAdress>();
            if (GetObject() is acc_PostAdress)
                lst.Add((acc_PostAdress)GetObject());

            if (childrens != null)
                lst.AddRange(childrens.SelectMany(c => c.ToList()));
            return lst;

        }
        public ObjectsTree GetTreeById(int id)
        {
            if (id == this.id)
                return this;

            if (childrens == null) return null;
            foreach (var item in this.childrens)
            {
                var itm = item.GetTreeById(id);
                if (itm != null) return itm;
            }

            return null;
        }
        /// <summary>
        /// Only a root, meaning a node with a negative id that wraps neither an address nor a
        /// point, accepts leaves, and only addresses. The address's chain of Parent_Id links is
        /// built bottom-up into one path, hung under a new root wrapping "" and merged in. Example:
        /// a house whose parent is a street whose parent is a city gives root &gt; city &gt; street
        /// &gt; house; if the city is already present, the street and house go beneath it. The
        /// merge happens only when this root also wraps a string, since InsertTree compares runtime
        /// types.
        /// </summary>
        public void AddLeaf(object obj)
        {
            if (!(obj is acc_PostAdress))
                return;
            if (id >= 0)
                return;
            var adr = obj as acc_PostAdress;
            var tree = new ObjectsTree(obj);
            while (adr.Parent_Id != null)
            {
                var par = new ObjectsTree(adr.Parent_Id);
                par.Add(tree);
                tree = par;
                adr = adr.Parent_Id;
            }

            var myroot = new ObjectsTree("");
            myroot.Add(tree);
            this.InsertTree(myroot);
        }
    }
}
