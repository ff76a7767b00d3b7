namespace ServiceLib.Helper;

public sealed partial class SQLiteHelper
{
    /// <summary>
    /// Replaces all subscription rows (IsSub) of subId with nodes in one transaction. The given
    /// IndexIds are kept (reused on purpose, so per-route extras survive); an empty one gets a
    /// fresh id. Extras of routes that are gone are deleted with them.
    /// </summary>
    public async Task ReplaceMemberRoutes(string subId, List<ProfileItem> nodes)
    {
        foreach (var node in nodes.Where(n => n.IndexId.IsNullOrEmpty()))
        {
            node.IndexId = Utils.GetGuid(false);
        }
        var keep = nodes.Select(n => n.IndexId).ToHashSet();
        await _dbAsync.RunInTransactionAsync(db =>
        {
            foreach (var id in db.QueryScalars<string>("select IndexId from ProfileItem where Subid = ? and IsSub = 1", subId).Where(id => !keep.Contains(id)))
            {
                db.Execute("delete from ProfileExItem where IndexId = ?", id);
            }
            db.Execute("delete from ProfileItem where Subid = ? and IsSub = 1", subId);
            foreach (var node in nodes)
            {
                node.Subid = subId;
                node.IsSub = true;
                db.InsertOrReplace(node);
            }
        });
    }
}
