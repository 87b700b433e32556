/*
 * Declares LitJson's shared helper types: a parsing-context enum, exporter and importer delegates
 * in untyped internal and generic public forms, a struct of per-member reflection data, and a
 * wrapper factory delegate.
 */
using System;
using System.Reflection;

namespace LitJson
{
	internal enum Condition
	{
		InArray = 0,
		InObject = 1,
		NotAProperty = 2,
		Property = 3,
		Value = 4
	}

	internal delegate void ExporterFunc(object obj, JsonWriter writer);

	public delegate void ExporterFunc<T>(T obj, JsonWriter writer);

	internal delegate object ImporterFunc(object input);

	public delegate TValue ImporterFunc<TJson, TValue>(TJson input);

	internal struct PropertyMetadata
	{
		public MemberInfo Info;
		public bool IsField;
		public Type Type;
	}

	public delegate IJsonWrapper WrapperFactory();
}
