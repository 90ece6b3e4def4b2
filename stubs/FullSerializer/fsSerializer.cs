// Stand-in for FullSerializer: fsSerializer, fsBaseConverter, fsDirectConverter<T> and the member rules, handing the work to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FullSerializer.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FullSerializer
{
	public class fsSerializer
	{
		static readonly fsContractResolver _resolver = new fsContractResolver();

		readonly JsonSerializer _json = JsonSerializer.Create(new JsonSerializerSettings {
			ContractResolver = _resolver,
			TypeNameHandling = TypeNameHandling.Auto,
			PreserveReferencesHandling = PreserveReferencesHandling.Objects,
			ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
			ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			DateParseHandling = DateParseHandling.None,
			Converters = { new StringEnumConverter() }
		});

		public fsResult TrySerialize(Type storageType, object instance, out fsData data)
		{
			data = null;
			try
			{
				var writer = new JTokenWriter();
				_json.Serialize(writer, instance, storageType);
				data = new fsData(writer.Token);
				return fsResult.Success;
			}
			catch (Exception e) { return fsResult.Fail(e.ToString()); }
		}

		public fsResult TryDeserialize(fsData data, Type storageType, ref object result)
		{
			try
			{
				if (result == null) result = data.Token.ToObject(storageType, _json);
				else _json.Populate(data.Token.CreateReader(), result);
				return fsResult.Success;
			}
			catch (Exception e) { return fsResult.Fail(e.ToString()); }
		}
	}

	public abstract class fsBaseConverter
	{
		public fsSerializer Serializer;

		public virtual object CreateInstance(fsData data, Type storageType) { return Activator.CreateInstance(storageType, true); }

		/// <summary>
		/// overrideConverterType is ignored here; FullSerializer serializes the member with that
		/// converter type when one is given.
		/// </summary>
		protected fsResult SerializeMember<T>(Dictionary<string, fsData> data, Type overrideConverterType, string name, T value)
		{
			fsData member;
			fsResult result = (Serializer ?? (Serializer = new fsSerializer())).TrySerialize(typeof(T), value, out member);
			if (result.Succeeded) data[name] = member;
			return result;
		}

		/// <summary>
		/// overrideConverterType is ignored here too; FullSerializer deserializes the member with
		/// that converter type when one is given.
		/// </summary>
		protected fsResult DeserializeMember<T>(Dictionary<string, fsData> data, Type overrideConverterType, string name, out T value)
		{
			value = default(T);
			fsData member;
			if (!data.TryGetValue(name, out member)) return fsResult.Fail("Unable to find member \"" + name + "\"");
			object o = null;
			fsResult result = (Serializer ?? (Serializer = new fsSerializer())).TryDeserialize(member, typeof(T), ref o);
			if (result.Succeeded) value = (T)o;
			return result;
		}
	}

	public abstract class fsDirectConverter<TModel> : fsBaseConverter
	{
		/// <summary>
		/// fsSerializer here never calls these, because no converter is registered or looked up;
		/// FullSerializer uses a direct converter for its model type once it is added to the
		/// serializer.
		/// </summary>
		protected abstract fsResult DoSerialize(TModel model, Dictionary<string, fsData> serialized);
		protected abstract fsResult DoDeserialize(Dictionary<string, fsData> data, ref TModel model);
	}
}

namespace FullSerializer.Internal
{
	/// <summary>
	/// FullSerializer's member rules for Newtonsoft: public fields and read/write properties (any setter),
	/// non-public ones marked [fsProperty] or [SerializeField]; [fsIgnore] and [NonSerialized] left out.
	/// Dictionaries with object keys are written as arrays of key/value pairs; classes without a
	/// default constructor are made uninitialized.
	/// </summary>
	public class fsContractResolver : DefaultContractResolver
	{
		protected override List<MemberInfo> GetSerializableMembers(Type type)
		{
			var members = new List<MemberInfo>();
			var names = new HashSet<string>();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (MemberInfo m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (Included(m) && names.Add(m.Name)) members.Add(m);
			return members;
		}

		static bool Included(MemberInfo m)
		{
			if (m.IsDefined(typeof(fsIgnoreAttribute), true) || m.IsDefined(typeof(NonSerializedAttribute), true)) return false;
			bool marked = m.IsDefined(typeof(fsPropertyAttribute), true) || m.IsDefined(typeof(UnityEngine.SerializeField), true);
			var f = m as FieldInfo;
			if (f != null) return (f.IsPublic || marked) && !f.IsDefined(typeof(CompilerGeneratedAttribute), false);
			var p = m as PropertyInfo;
			return p != null && p.GetIndexParameters().Length == 0 && p.GetMethod != null && p.SetMethod != null && (p.GetMethod.IsPublic || marked);
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			JsonProperty property = base.CreateProperty(member, memberSerialization);
			property.Readable = property.Writable = true;
			var f = member as FieldInfo;
			if (f != null && f.IsInitOnly) property.ValueProvider = new ReflectionValueProvider(f);
			return property;
		}

		protected override JsonContract CreateContract(Type type)
		{
			foreach (Type i in type.GetInterfaces())
				if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					Type key = i.GetGenericArguments()[0];
					if (key != typeof(string) && !key.IsEnum && !key.IsPrimitive) return CreateArrayContract(type);
				}
			JsonContract contract = base.CreateContract(type);
			var obj = contract as JsonObjectContract;
			if (obj != null && obj.DefaultCreator == null && !type.IsAbstract && !type.IsInterface)
				obj.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(type);
			return contract;
		}
	}
}
