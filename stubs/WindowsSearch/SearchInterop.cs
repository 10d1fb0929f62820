// Stand-in for the Windows Search COM interop (Microsoft.Search.Interop): only the members that
// AetherHelperLib's WindowsSearchHelper calls. There is no Windows Search index here, so the query
// helper builds the SQL text the way the real one does from its parts, and the OLE DB provider
// that would run it (Search.CollatorDSO) is absent, so running it fails as on a machine without
// the indexer.
using System;

namespace Microsoft.Search.Interop
{
    public interface ISearchQueryHelper
    {
        string QuerySelectColumns { get; set; }
        string QuerySorting { get; set; }
        string QueryWhereRestrictions { get; set; }
        string GenerateSQLFromUserQuery(string userQuery);
    }

    public class CSearchQueryHelper : ISearchQueryHelper
    {
        private readonly string catalog_;

        public CSearchQueryHelper(string catalog)
        {
            catalog_ = catalog;
        }

        public string QuerySelectColumns { get; set; }
        public string QuerySorting { get; set; }
        public string QueryWhereRestrictions { get; set; }

        public string GenerateSQLFromUserQuery(string userQuery)
        {
            string words = (userQuery ?? "").Replace("'", "''");
            string sql = "SELECT " + (QuerySelectColumns ?? "System.ItemUrl") + " FROM " + catalog_ + "..SCOPE()"
                + " WHERE CONTAINS(System.FileName, '\"" + words + "\"') " + (QueryWhereRestrictions ?? "");
            if (!string.IsNullOrEmpty(QuerySorting))
                sql += " ORDER BY " + QuerySorting;
            return sql;
        }
    }

    public class CSearchCatalogManager
    {
        private readonly string name_;

        public CSearchCatalogManager(string name)
        {
            name_ = name;
        }

        public CSearchQueryHelper GetQueryHelper()
        {
            return new CSearchQueryHelper(name_);
        }
    }

    public class CSearchManager
    {
        public CSearchCatalogManager GetCatalog(string catalog)
        {
            if (string.IsNullOrEmpty(catalog))
                throw new ArgumentException("catalog");
            return new CSearchCatalogManager(catalog);
        }
    }
}
