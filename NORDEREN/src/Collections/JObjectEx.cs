namespace NORDEREN.Collections {
    using NORDEREN.Sys;
	using Newtonsoft.Json.Linq;
    using System;

    public static class JObjectEx {
        public static JToken SelectTokenNoCase(this JObject jo, string path) {
            // Lower-cases the whole JSON, values included, so the path is found without regard to
            // case.
            string s = jo.ToString().ToLower();
            JObject jtl = JObject.Parse(s);
            JToken res = jtl.SelectToken(path.ToLower());
            if (res == null) return null;
			// The match is looked up again in the original object by path, so the returned token
			// keeps its original case.
			return ct(jo, res.Path);
        }
		
		internal static JToken ct(JToken jt, string path) {
            // Depth-first search; the first token whose path equals ignoring case is returned. A
            // property has the path of its value, so it is passed over: the value comes back, as
            // from SelectToken.
            if (!(jt is JProperty) && StringEx.Equali(jt.Path, path, StringComparison.InvariantCultureIgnoreCase)) return jt;
			foreach(JToken c in jt.Children()) {
                JToken x = ct(c, path);
                if (x != null) return x;   
            }
            return null;
		}
    }
}
