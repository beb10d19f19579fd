using System;
using System.Globalization;
using TORLATIX.Core;

namespace TORLATIX.Data
{
    /// <summary> Simple builder class for SQL statements. </summary>
    /// <remarks> Usage example:   new SqlQuery()._SELECT_().._FROM_("OBJECT").._LIT_(";"); </remarks>
    public class SqlQuery
    {

        #region Fields

        /// <summary> The string to represent the SQL statement. </summary>
        string m_sql = "";

        /// <summary> Quote for fieldname. </summary>
        string m_left = "";

        /// <summary> Quote for fieldname. </summary>
        string m_right = "";

        /// <summary>
        /// Chooses the identifier quoting style and which dialect-specific clauses are emitted.
        /// </summary>
        DatabaseType m_dbType;

        /// <summary>
        /// Set after the first _SELECT_ so later calls append further columns instead of restarting
        /// the statement.
        /// </summary>
        bool m_hasSelect = false;

        /// <summary>
        /// True right after TOP or DISTINCT, meaning the next column must not be preceded by a
        /// comma.
        /// </summary>
        bool m_hasLimit = false;

        /// <summary>
        /// Marks an open "WHERE (" whose bracket GROUP BY or ORDER BY must close.
        /// </summary>
        bool m_hasWhere = false;

        /// <summary>
        /// When set, End does not append a closing bracket because ORDER BY already closed the
        /// WHERE group.
        /// </summary>
        bool m_hasOrder = false;

        private string m_schema = "";
        #endregion


        #region Private Members

        /// <summary> Add enclosing brackets to fields. </summary>
        /// <param name="field"> The field name. </param>
        /// <returns> The field name with enclosing brackets. </returns>
        /// <remarks> Splits fieldnames into table and fieldname and encloses both in brackets seperately. </remarks>
        private string FieldSplitter(string field)
        {
            // Splits an optional alias after a space, then a table prefix before a dot, and quotes
            // each name part separately; "T.Col a" becomes [T].[Col] a on non-Oracle engines.
            string al = "";
            string an = "";
            string[] al_an = field.Split(new char[] { ' ' });
            if (al_an.Length > 1)
            {
                an = al_an[1];
                field = al_an[0];
            }

            string[] splitted_fields = field.Split(new char[] { '.' });
            if (splitted_fields.Length > 1)
            {
                al += m_left + splitted_fields[0] + m_right + "." + m_left + splitted_fields[1] + m_right + " " + an;
            }
            else
            {
                al += m_left + splitted_fields[0] + m_right + " " + an;
            }
            return al.Trim();
        }

        /// <summary> Returns the textual form of a numeric value for use in a SQL statement. </summary>
        /// <param name="value"> The numeric value. </param>
        /// <returns> The numeric literal. </returns>
        private static string NumericLiteral(object value)
        {
            // Null yields an empty literal, leaving the comparison without a right-hand side.
            if (value == null)
                return "";
            if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            string text = value.ToString().Trim();
            double number;
            // Strings are accepted only if they parse as an invariant-culture number, so no text
            // other than a number reaches the statement through this path.
            if (text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return text;
            throw new ArgumentException("The value is not a valid number.", "value");
        }
        #endregion


        #region Constructor

        public SqlQuery(DatabaseType dbType, string schema = "")
        {
            m_dbType = dbType;
            // Oracle quotes identifiers with double quotes; all other engines use square brackets.
            if (dbType == DatabaseType.ORACLE)
            { m_left = "\""; m_right = "\""; }
            else
            { m_left = "["; m_right = "]"; }

            if (!string.IsNullOrEmpty(schema))
                m_schema = m_left + schema + m_right + ".";
        }
        #endregion


        #region Public Members


        #region Keywords

        /// <summary>
        /// Identifies columns to be selected by this SQL statement, with multiple columns seperated by commas.
        /// </summary>
        /// <param name="paramArray"> The columns to be selected. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _SELECT_(params string[] paramArray)
        {
            // A repeated _SELECT_ continues the column list; the comma is skipped when TOP,
            // DISTINCT or a bare SELECT was just written so no comma follows the keyword.
            if (m_hasSelect == true)
            {
                if (m_hasLimit == false && !m_sql.TrimEnd().EndsWith("SELECT"))
                {
                    m_sql = m_sql.TrimEnd(new char[] { ' ' });
                    m_sql = m_sql + ",";
                }
            }
            else
            { m_sql = "SELECT "; }

            if (paramArray != null && paramArray.Length > 0)
            {
                foreach (string item in paramArray)
                {
                    if (item == "*")
                        m_sql = m_sql + "*,";
                    else
                        m_sql = m_sql + FieldSplitter(item) + ",";
                }
                m_sql = m_sql.TrimEnd(new char[] { ',' }) + " ";
            }
            m_hasLimit = false;
            m_hasSelect = true;
            return this;
        }

        /// <summary>
        ///  Identifies columns to be selected by an aggregate function by this SQL statement 
        ///  with multiple columns seperated by commas.
        /// </summary>
        /// <param name="aggregate"> The aggregate function to use. Can be AVG, COUNT, MAX, MIN, or SUM. </param>
        /// <param name="field"> The columns to aggregate. </param>
        /// <param name="alias"> The alias to give to the aggregate data. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _AGGREGATE_(string aggregate, string field, string alias = "")
        {
            // A comma is added unless a TOP or DISTINCT keyword or a bare SELECT immediately
            // precedes.
            if (m_hasLimit == false && !m_sql.TrimEnd().EndsWith("SELECT"))
            { m_sql = m_sql.TrimEnd(new char[] { ' ' }) + ","; }

            if (field == "*")
                m_sql = m_sql + aggregate + "(*) ";
            else
                m_sql = m_sql + aggregate + "(" + FieldSplitter(field) + ") ";

            if (!string.IsNullOrEmpty(alias))
                m_sql = m_sql + "AS " + FieldSplitter(alias) + " ";

            m_hasLimit = false;
            return this;
        }

        /// <summary> Select only a limited amount of rows from the given result set. </summary>
        /// <param name="top"> The amount of rows that should be return by this statement. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _TOP_(string top)
        {
            // Only valid directly after SELECT and once per statement; Oracle has no TOP, so the
            // call is ignored there.
            if (m_hasSelect == true && m_hasLimit == false && m_dbType != DatabaseType.ORACLE)
            {
                string amount = (top ?? "").Trim();
                string suffix = "";
                // A trailing PERCENT is split off so the amount itself can be checked as a number;
                // "10 percent" becomes "TOP 10 PERCENT".
                if (amount.EndsWith("PERCENT", StringComparison.OrdinalIgnoreCase))
                {
                    suffix = " PERCENT";
                    amount = amount.Substring(0, amount.Length - "PERCENT".Length).Trim();
                }
                m_sql = m_sql + "TOP " + NumericLiteral(amount) + suffix + " ";
                m_hasLimit = true;
            }
            return this;
        }

        /// <summary> Avoids duplicate rows to be shown when selecting only a limited amount of rows. </summary>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _DISTINCT_()
        {
            // Shares the m_hasLimit flag with TOP, so only one of DISTINCT or TOP is written per
            // statement.
            if (m_hasSelect == true && m_hasLimit == false)
            {
                m_sql = m_sql + "DISTINCT ";
                m_hasLimit = true;
            }
            return this;
        }

        /// <summary> Identifies source tables to be used by this SQL statement. </summary>
        /// <param name="table"> The source table(s) for the SQL statement. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _FROM_(string table)
        {
            m_sql = m_sql + "FROM " + m_schema + m_left + table + m_right + " ";
            return this;
        }

        /// <summary>
        /// Identifies an alias to use with a SELECT, UPDATE, DELETE, and the FROM clauses
        /// </summary>
        /// <param name="alias">The alias for the actions SELECT, UPDATE, DELETE, and the FROM clause</param>
        /// <returns>The current object to enable method chaining</returns>
        public SqlQuery _AS_(string alias)
        {
            m_sql = m_sql + "AS " + m_left + alias + m_right + " ";
            return this;
        }

        /// <summary>
        /// Indentifies a table that shall be joined with other tables via INNER JOIN.
        /// </summary>
        /// <param name="table">The table to join.</param>
        /// <returns>The current object to enable method chaining.</returns>
        public SqlQuery _JOIN_(string table)
        {
            return _INNERJOIN_(table);
        }

        /// <summary>
        /// Indentifies a table that shall be joined with other tables via INNER JOIN.
        /// </summary>
        /// <param name="table">The table to join.</param>
        /// <returns>The current object to enable method chaining.</returns>
        public SqlQuery _INNERJOIN_(string table)
        {
            m_sql = m_sql + "INNER JOIN " + m_schema + m_left + table + m_right + " ";
            return this;
        }

        /// <summary>
        /// Indentifies a table that shall be joined with other tables via LEFT OUTER JOIN.
        /// </summary>
        /// <param name="table">The table to join.</param>
        /// <returns>The current object to enable method chaining.</returns>
        public SqlQuery _LOUTERJOIN_(string table)
        {
            m_sql = m_sql + "LEFT OUTER JOIN " + m_schema + m_left + table + m_right + " ";
            return this;
        }

        /// <summary>
        /// Indentifies a table that shall be joined with other tables via RIGHT OUTER JOIN.
        /// </summary>
        /// <param name="table">The table to join.</param>
        /// <returns>The current object to enable method chaining.</returns>
        public SqlQuery _ROUTERJOIN_(string table)
        {
            m_sql = m_sql + "RIGHT OUTER JOIN " + m_schema + m_left + table + m_right + " ";
            return this;
        }

        /// <summary> Specifies the join condition for two tables in a SQL statement. </summary>
        /// <param name="field"> The field join condition. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _ON_(string field)
        {
            m_sql = m_sql + "ON " + FieldSplitter(field) + " ";
            return this;
        }

        /// <summary> Specifies the join condition for two tables in a SQL statement. </summary>
        /// <param name="field"> The field join condition. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _EQUALS_(string field)
        {
            m_sql = m_sql + "= " + FieldSplitter(field) + " ";
            return this;
        }

        /// <summary> Specifies one or more conditions for rows to be included in the resulting data. </summary>
        /// <returns> The current object to enable method chaining. </returns>
        /// <remarks> Conditions can be part of a chained compound condition when combining with <see cref="_AND_()"/> or <see cref="_OR_()"/></remarks>
        public SqlQuery _WHERE_()
        {
            m_sql = m_sql + "WHERE ( ";
            m_hasWhere = true;
            return this;
        }

        /// <summary> Specifies one or more conditions for rows to be included in the resulting data. </summary>
        /// <param name="field"> The name of the column to be considered by the condition. </param>
        /// <param name="_operator"> The relational operator to be used to compare with the value. </param>
        /// <param name="value"> The value to be compared against. </param>
        /// <returns> The current object to enable method chaining. </returns>
        /// <remarks> Conditions can be part of a chained compound condition when combining with <see cref="_AND_()"/> or <see cref="_OR_()"/></remarks>
        public SqlQuery _CRITERIA_(string field, string _operator, object value, string compareAs = null)
        {
            // On Oracle a GUID criterion is written as a REGEXP_LIKE match on the raw form, which
            // replaces both the operator and the value.
            if (m_dbType == DatabaseType.ORACLE && compareAs == "GUI")
                m_sql = m_sql + "(REGEXP_LIKE(" + FieldSplitter(field) + ", '" + CoreLib.ToRAWString(new Guid(value == null ? "" : value.ToString())) + "')) ";
            else
                m_sql = m_sql + "(" + FieldSplitter(field) + " " + _operator + " ";

            switch (compareAs)
            {
                case "GUI":
                    if (m_dbType != DatabaseType.ORACLE)
                        m_sql = m_sql + "'" + (value == null ? "" : value.ToString().Replace("'", "''")) + "') ";
                    break;
                case "NUM":
                    m_sql = m_sql + NumericLiteral(value) + ") ";
                    break;
                case "DAT":
                case "TIM":
                    // Dates go through the engine-specific formatter, which receives the database
                    // type as its integer value.
                    m_sql = m_sql + "'" + CoreLib.ToSqlDate(value, (int)m_dbType) + "') ";
                    break;
                default:
                    m_sql = m_sql + "'" + (value == null ? "" : value.ToString().Replace("'", "''")) + "') ";
                    break;
            }

            return this;
        }

        /// <summary> Is used to combine multiple conditions in the <see cref="_WHERE_()"/> clause. Each condition must be separated with <see cref="_AND_()"/>. </summary>
        /// <returns> The current object to enable method chaining. </returns>
        /// <remarks> Conditions can be part of a chained compound condition when combining with <see cref="_WHERE_()"/> or <see cref="_OR_()"/></remarks>
        public SqlQuery _AND_()
        {
            m_sql = m_sql + "AND ";
            return this;
        }

        /// <summary>	
        /// Is used to combine multiple conditions in the <see cref="_WHERE_()"/> clause. Each condition must be separated with <see cref="_OR_()"/>. 
        /// </summary>
        /// <returns> The current object to enable method chaining. </returns>
        /// <remarks> Conditions can be part of a chained compound condition when combining with <see cref="_WHERE_()"/> or <see cref="_AND_()"/></remarks>
        public SqlQuery _OR_()
        {
            m_sql = m_sql + "OR ";
            return this;
        }

        /// <summary>
        /// Groups the result set based on matching the given columns.
        /// </summary>
        /// <param name="paramArray">The columns to group by.</param>
        /// <returns>The current object to enable method chaining.</returns>
        public SqlQuery _GROUPBY_(params string[] paramArray)
        {
            // Closes the bracket opened by _WHERE_ and clears the flag so a later ORDER BY does
            // not close it again.
            if (m_hasWhere == true)
            { m_sql = m_sql + ") "; }

            m_sql = m_sql + "GROUP BY ";
            foreach (string item in paramArray)
                m_sql = m_sql + FieldSplitter(item) + ",";
            m_sql = m_sql.TrimEnd(new char[] { ',' }) + " ";

            m_hasWhere = false;
            return this;
        }

        /// <summary>
        /// Sorts the result set based on the given columns
        /// </summary>
        /// <param name="paramArray">The columns to order by.</param>
        /// <returns>The current object to enable method chaining.</returns>
        /// <remarks>You may specify ASC after one of the column to sort the result set in ascending order. The default is DESC for descending order.</remarks>
        public SqlQuery _ORDERBY_(params string[] paramArray)
        {
            // Unlike GROUP BY, the where flag stays set; m_hasOrder instead tells End that the
            // bracket is already closed.
            if (m_hasWhere == true)
            { m_sql = m_sql + ") "; }
            m_sql = m_sql + "ORDER BY ";
            foreach (string item in paramArray)
            {
                m_sql = m_sql + FieldSplitter(item) + ",";
            }
            m_sql = m_sql.TrimEnd(new char[] { ',' }) + " ";

            m_hasOrder = true;
            return this;
        }

        /// <summary> Add a manual string to the end of the SQL command to be appended </summary>
        /// <param name="literal"> The string to append. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery _LIT_(string literal)
        {
            m_sql = m_sql + literal;
            return this;
        }

        /// <summary> Cloase the _SELECT_ phrase and terminate the SQL statement. </summary>
        /// <param name="end"> The keyword to end the SQL statement. Defaults to ';'. </param>
        /// <returns> The current object to enable method chaining. </returns>
        public SqlQuery End(string end = ";")
        {
            // A closing bracket is appended only while a WHERE group is still open, that is when
            // neither GROUP BY nor ORDER BY has closed it.
            m_sql = m_sql.Trim();

            if (m_hasOrder || !m_hasWhere)
                m_sql += end;
            else
                m_sql = m_sql + ")" + end;

            return this;
        }
        #endregion


        /// <summary> Return a string containing the source SQL statement. </summary>
        /// <returns> A string of the formatted SQL statement. </returns>
        public override string ToString()
        {
            return m_sql;
        }
        #endregion
    }
} // TORLATIX.Data
