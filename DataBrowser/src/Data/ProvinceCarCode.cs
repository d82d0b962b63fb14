/*
 * Builds three lookup tables once, from a fixed list of 31 items, and exposes static lookups from
 * a two-digit area string or a two-letter province string, each returning null when the key is
 * absent.
 */
namespace DataBrowser.Data;

/// <summary>
/// Province is the lowercase lookup key, Name is the one-character name, and Area is a two-digit
/// string.
/// </summary>
public record CodeItem(string Province, string Name, string Area);

/// <summary>
/// 中国大陆31个省级行政区 车牌代码系统(不含港澳台)
/// </summary>
public class ProvinceCarCode
{
	private readonly static Dictionary<string, string> AreaToName;
	private readonly static Dictionary<string, string> ProvinceToName;
	private readonly static Dictionary<string, string> AreaToProvince;

	static ProvinceCarCode()
	{
		// Both Area and Province must stay unique: ToDictionary throws on a duplicate key, and the
		// type initializer would then fail for every later use of the class.
		List<CodeItem> CodeItems = new()
		{
			new CodeItem("ah", "皖", "34"),
			new CodeItem("bj", "京", "11"),
			new CodeItem("cq", "渝", "50"),
			new CodeItem("fj", "闽", "35"),
			new CodeItem("gd", "粤", "44"),
			new CodeItem("gs", "甘", "62"),
			new CodeItem("gx", "桂", "45"),
			new CodeItem("gz", "贵", "52"),
			new CodeItem("ha", "豫", "41"),
			new CodeItem("hb", "鄂", "42"),
			new CodeItem("he", "冀", "13"),
			new CodeItem("hi", "琼", "46"),
			new CodeItem("hl", "黑", "23"),
			new CodeItem("hn", "湘", "43"),
			new CodeItem("jl", "吉", "22"),
			new CodeItem("js", "苏", "32"),
			new CodeItem("jx", "赣", "36"),
			new CodeItem("ln", "辽", "21"),
			new CodeItem("nm", "蒙", "15"),
			new CodeItem("nx", "宁", "64"),
			new CodeItem("qh", "青", "63"),
			new CodeItem("sc", "川", "51"),
			new CodeItem("sd", "鲁", "37"),
			new CodeItem("sh", "沪", "31"),
			new CodeItem("sn", "陕", "61"),
			new CodeItem("sx", "晋", "14"),
			new CodeItem("tj", "津", "12"),
			new CodeItem("xj", "新", "65"),
			new CodeItem("xz", "藏", "54"),
			new CodeItem("yn", "云", "53"),
			new CodeItem("zj", "浙", "33"),
		};

		// For example, "44" maps to "粤" here and to "gd" below.
		AreaToName = CodeItems.ToDictionary(x => x.Area, x => x.Name);
		ProvinceToName = CodeItems.ToDictionary(x => x.Province, x => x.Name);
		AreaToProvince = CodeItems.ToDictionary(x => x.Area, x => x.Province);
	}

	public static string? GetNameByAreaCode(string areaCode)
	{
		// A miss leaves name null instead of throwing. Matching is exact, so "4" or "GD" find
		// nothing, and a null key throws ArgumentNullException.
		AreaToName.TryGetValue(areaCode, out string? name);
		return name;
	}

	public static string? GetProvinceByAreaCode(string areaCode)
	{
		AreaToProvince.TryGetValue(areaCode, out string? name);
		return name;
	}

	public static string? GetNameByProvince(string province)
	{
		ProvinceToName.TryGetValue(province, out string? name);
		return name;
	}
}
