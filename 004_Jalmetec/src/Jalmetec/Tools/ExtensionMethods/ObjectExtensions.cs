using Newtonsoft.Json;
using System;

namespace Jalmetec.Tools.ExtensionMethods
{
	public static class ObjectExtensions
	{
		//the method compares JSON serializations of passed objects to determine if they are equal
		//it may be used when you want to know if object was changed, but don't want to use Equal method
		public static bool ArePropertiesEqual(this object object1, object object2)
		{
			var serializedObject1 = JsonConvert.SerializeObject(object1);
			var serializedObject2 = JsonConvert.SerializeObject(object2);

			return serializedObject1.Equals(serializedObject2);
		}
	}
}
