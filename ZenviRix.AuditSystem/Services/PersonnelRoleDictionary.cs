/*
 * Holds a fixed list of construction-project role titles and answers lookups against it. IsRole
 * and IsBlockedPersonTerm compare trimmed input case-insensitively, and the latter also rejects
 * listed phrases that are not people. FindMatches scans free text for role titles and never lets
 * two matches overlap.
 */
namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 工程人员岗位职务正式词典。
/// </summary>
public static class PersonnelRoleDictionary
{
    private static readonly string[] Roles =
    [
        "安全生产负责人",
        "项目副经理",
        "技术负责人",
        "安全负责人",
        "质量负责人",
        "项目负责人",
        "项目经理",
        "项目总工",
        "造价工程师",
        "注册建造师",
        "高级工程师",
        "施工员",
        "质量员",
        "安全员",
        "材料员",
        "资料员",
        "测量员",
        "试验员",
        "造价员",
        "劳务员",
        "机械员",
        "标准员",
        "班组长",
        "法定代表人",
        "联系人",
        "负责人"
    ];

    private static readonly HashSet<string> RoleSet = new(Roles, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> NonPersonTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        "安全生产",
        "质量管理",
        "施工方案",
        "人员准备",
        "岗位人员",
        "管理人员",
        "质量保证",
        "安全管理",
        "材料采购",
        "负责人签字确认",
        "现场关键岗位人员"
    };

    public static IReadOnlyList<string> All => Roles;

    public static bool IsRole(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && RoleSet.Contains(value.Trim());
    }

    public static bool IsBlockedPersonTerm(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && (RoleSet.Contains(value.Trim()) || NonPersonTerms.Contains(value.Trim()));
    }

    public static IReadOnlyList<(int RoleStart, int RoleLength, string Role)> FindMatches(string text)
    {
        var matches = new List<(int RoleStart, int RoleLength, string Role)>();
        var occupied = new bool[text.Length];
        // Longer roles are tried first and claim their characters. In 安全生产负责人 only the full title
        // matches, and the embedded 负责人 is rejected because its positions are already occupied.
        foreach (var role in Roles.OrderByDescending(item => item.Length))
        {
            var index = 0;
            while (index <= text.Length - role.Length)
            {
                index = text.IndexOf(role, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                var end = index + role.Length;
                if (!Enumerable.Range(index, role.Length).Any(position => occupied[position]))
                {
                    matches.Add((index, role.Length, role));
                    for (var position = index; position < end; position++)
                    {
                        occupied[position] = true;
                    }
                }

                // Scanning resumes after the hit whether or not it was kept. A role longer than
                // the text never enters the loop.
                index = end;
            }
        }

        // Results come back sorted by start position, not in the length order in which they were
        // found.
        return matches.OrderBy(item => item.RoleStart).ToArray();
    }
}
