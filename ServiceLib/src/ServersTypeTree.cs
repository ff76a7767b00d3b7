using System.Data;
using System.Data.SqlClient;
using ServiceLib;

namespace ServiceLib {
	public class ServersTypeTree {
        private ServersTypeItem root = new ServersTypeItem();
		public ServersTypeTree() {
			load();
		}
		public ServersTypeTree(string StyleCatalog) {
			load(StyleCatalog);
		}
		
		public ServersTypeItem Root {
			get { return root; }
		}
		
		//加载classType树
		public void load() {
			ServersTypeSet cs = new ServersTypeSet();
			cs.findAll();
			ServersTypeItem child = null;

			if (cs.Datatable == null) {
				return;
			}
			
			int count = cs.Datatable.Rows.Count;
			for (int i=0; i<count; i++) {
				DataRow row = cs.Datatable.Rows[i];
				child = new ServersTypeItem(row);
				if (child.LayerID == 1) {
					root.addChild(child);
				}
				else
				{
					root.getChildById(child.ParentId).addChild(child);
				}
			}
		}
		
		//加载classType树
		public void load(string StyleCatalog) {
			ServersTypeSet cs = new ServersTypeSet();
			DataTable dr = cs.queryAll(StyleCatalog);
			ServersTypeItem child = null;

			if (dr == null) {
				return;
			}
			
			int count = dr.Rows.Count;
			for (int i=0; i<count; i++) {
				DataRow row = dr.Rows[i];
				child = new ServersTypeItem(row);
				if (child.LayerID == 1) {
					root.addChild(child);
				}
				else
				{
					root.getChildById(child.ParentId).addChild(child);
				}
			}
		}
		
		//指定ClassID获取对应的ClassTypeItem
		public ServersTypeItem findById(string ClassID) {
			ServersTypeItem child = root.getChildById(ClassID);
			return child;
		}
		
		//指定ClassID获取对应的ClassTypeItem的父节点
		public ServersTypeItem findParentById(string ClassID) {
			ServersTypeItem child = root.getChildById(ClassID);
			if (child != null) {
				return root.getChildById(child.ParentId);
			}
			else {
				return null;
			}
		}
	}
}
