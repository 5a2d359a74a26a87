using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Support.SystemSecurity
{
    /// <summary>
    /// The permissions the logged-in user holds on the target. A permission missing from the table
    /// is not granted.
    /// </summary>
    public class EffectivePermissionTable
    {
        public Dictionary<Permission, bool> Permissions { get; set; }

        public EffectivePermissionTable()
        {
            Permissions = new Dictionary<Permission, bool>();
        }

        /// <summary>
        /// Copies the entries of t, so later changes to t do not reach this table.
        /// </summary>
        public EffectivePermissionTable(EffectivePermissionTable t)
        {
            Permissions = new Dictionary<Permission, bool>(t.Permissions);
        }

        /// <summary>
        /// Reads the target's table: one byte per permission, in permission number order, non-zero
        /// when granted. Any previous entries are replaced.
        /// </summary>
        public void Deserialise(List<byte> data)
        {
            Permissions.Clear();
            for (int i = 0; i < data.Count; i++)
            {
                Permissions[(Permission)i] = data[i] != 0;
            }
        }
    }
}
