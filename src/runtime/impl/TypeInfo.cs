/*
 * Holds the reflected metadata for one schema type, entity or defined type, and answers attribute
 * lookups by name along its parent chain. SchemaInfo fills the fields and calls MakeAttrNameHashes
 * once parents are linked; the two DeepMost lookups depend on that call.
 */
#pragma warning disable 108
namespace Melvedex.Express.runtime.impl
{
	using Melvedex.Express.runtime.attributes;
	using Melvedex.Express.runtime.basetypes;
	using System.Collections.Generic;
	using System.Reflection;
	using System;

	public class TypeInfo
	{
		public int ord;
		public Type facade;
		public Type impl;
		public string edmName;
		public string edmNameUpper;
		public EDMDefinedTypeEnum? defType;
		public Type defTypeValueType;
		public __create newInst;
		public __getProperty getProp;
		public __setProperty setProp;
		public TypeInfo parent;
		public LinkedList<TypeInfo> children;
		public AttrInfo[] attrs;
		private IDictionary<String,AttrInfo> __getAttrByNameDeepMostChild = null;
		private IDictionary<String,AttrInfo> __getAttrByNameDeepMostParent = null;
		public Bounds boundsList;

		public AttrInfo __getAttrByName(String name)
		{
			// Searches only this type's own attributes, case-insensitively, and returns the first
			// match or null.
			foreach (AttrInfo ai in attrs)
			{
				if (ai.edmName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					return ai;
				}
			}
			return null;
		}

		public AttrInfo getAttrByNameDeepMostChild(String name)
		{
			// Case-sensitive; throws KeyNotFoundException for a name not in the chain and needs
			// MakeAttrNameHashes to have run.
			return __getAttrByNameDeepMostChild[name];
		}
		public AttrInfo getAttrByNameDeepMostParent(String name)
		{
			return __getAttrByNameDeepMostParent[name];
		}

		/**
		 * This method collects a linked list of linked lists of TypeInfos 
		 * like [[ti0],[tia,tib,tic],[tia1,tia2,tia3,tib1,tib2,....]]
		 * @param ti
		 * @param list
		 */
		public static void getAllChildRec(TypeInfo ti, ref LinkedList<LinkedList<TypeInfo>> list)
		{
			// Pass list as null to start, giving a one-element group with ti; each node then
			// prepends its own children list, the same object rather than a copy, before
			// recursing, so R with children [A,B] and A with [A1] yields [[A1],[A,B],[R]].
			if (list == null)
			{
				list = new LinkedList<LinkedList<TypeInfo>>();
				LinkedList<TypeInfo> rootList = new LinkedList<TypeInfo>();
				rootList.AddFirst(ti);
				list.AddFirst(rootList);
			}
			if (ti.children == null)
			{
				return;
			}
			list.AddFirst(ti.children);
			foreach (TypeInfo c in ti.children)
			{
				TypeInfo.getAllChildRec(c, ref list);
			}
		}

		public void MakeAttrNameHashes()
		{
			// Runs once, so later changes to parents or attrs are not reflected; walking upward,
			// the child map keeps the first declaration met and the parent map keeps the last, so
			// if A declares x and B:A redeclares it, B's child map gives B.x and its parent map
			// A.x.
			if (__getAttrByNameDeepMostChild == null)
			{
				__getAttrByNameDeepMostChild = new Dictionary<String,AttrInfo>();
				for (TypeInfo x = this; x != null; x = x.parent)
				{
					foreach (AttrInfo ai in x.attrs)
					{
						if (!__getAttrByNameDeepMostChild.ContainsKey(ai.edmName))
						{
							__getAttrByNameDeepMostChild.Add(ai.edmName, ai);
						}
					}
				}
			}

			if (__getAttrByNameDeepMostParent == null)
			{
				__getAttrByNameDeepMostParent = new Dictionary<String,AttrInfo>();
				for (TypeInfo x = this; x != null; x = x.parent)
				{
					foreach (AttrInfo ai in x.attrs)
					{
						__getAttrByNameDeepMostParent[ai.edmName] = ai;
					}
				}
			}
		}

		public bool isBasedOnSelectRecursive(SchemaInfo si)
		{
			if (!defType.HasValue)
			{
				return false;
			}
			if (defType.GetValueOrDefault() == EDMDefinedTypeEnum.SELECT && defType.HasValue)
			{
				return true;
			}
			if (defType.GetValueOrDefault() != EDMDefinedTypeEnum.AGGREGATE || !defType.HasValue)
			{
				return false;
			}
			// Peels aggregate layers through their first generic argument until a non-aggregate
			// element type remains; a type not in the schema counts as not SELECT-based.
			Type innerT = defTypeValueType;
			while (typeof(Aggregate).IsAssignableFrom(innerT))
			{
				innerT = innerT.GetGenericArguments()[0];
			}
			TypeInfo ti2;
			if (!si.typesByFacade.TryGetValue(innerT, out ti2))
			{
				return false;
			}

			return ti2.isBasedOnSelectRecursive(si);
		}

	}
}
