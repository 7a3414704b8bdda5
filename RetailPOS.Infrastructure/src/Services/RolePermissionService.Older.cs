/*
 * Manages permission flags for each role and module, backed by the Permissions table. The role
 * view returns one row for every PermissionModule value. Modules with no stored record appear as
 * an all-false row with Id 0, so a caller can edit them before they exist. An update first checks
 * RoleRules.MayHold whenever any flag is granted. It then refuses to strip the last edit or
 * full-access right on RolesPermissions, and finally creates or overwrites the record. The user
 * view filters stored records through the same MayHold rule.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services
{
    public class RolePermissionService : IRolePermissionService
    {
        private readonly RetailPosDbContext _db;

        public RolePermissionService(RetailPosDbContext db) => _db = db;

        public async Task<IReadOnlyList<PermissionRowDto>> GetPermissionsForRoleAsync(int roleId, CancellationToken ct = default)
        {
            // Records are keyed by module. If one role had two records for the same module,
            // ToDictionaryAsync would throw.
            var stored = await _db.Permissions.AsNoTracking()
                .Where(p => p.RoleId == roleId)
                .ToDictionaryAsync(p => p.Module, p => p, ct);

            var rows = new List<PermissionRowDto>();
            foreach (var module in Enum.GetValues<PermissionModule>())
            {
                if (stored.TryGetValue(module, out var p))
                {
                    rows.Add(new PermissionRowDto(p.Id, p.RoleId, p.Module.ToString(), p.CanView, p.CanAdd, p.CanEdit,
                        p.CanDelete, p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess));
                }
                else
                {
                    rows.Add(new PermissionRowDto(0, roleId, module.ToString(), false, false, false, false, false,
                        false, false, false));
                }
            }
            // Rows are sorted by the module's name string, which is alphabetical rather than enum
            // order.
            return rows.OrderBy(r => r.Module).ToList();
        }

        public async Task UpdatePermissionAsync(int roleId, PermissionModule module, UpdatePermissionDto dto, CancellationToken ct = default)
        {
            // Only the role name is fetched because MayHold takes a name rather than an id. A
            // missing role yields null, which is passed on as it is.
            var roleName = await _db.Roles.AsNoTracking()
                .Where(r => r.Id == roleId)
                .Select(r => r.Name)
                .FirstOrDefaultAsync(ct);

            // The role rule is checked only when something is granted, so clearing every flag on a
            // module always passes this check.
            var anyGranted = dto.CanView || dto.CanAdd || dto.CanEdit || dto.CanDelete || dto.CanApprove
                             || dto.CanPrint || dto.CanExport || dto.FullAccess;
            if (anyGranted && !RoleRules.MayHold(roleName, module))
                throw new InvalidOperationException("The Cashier role can never use User Management or Roles & Permissions - those belong to managers.");

            var permission = await _db.Permissions
                .FirstOrDefaultAsync(p => p.RoleId == roleId && p.Module == module, ct);

            // Guard against unmanaging ourselves: if this role had edit rights on Roles & Permissions
            // (or the catch-all), refuse to remove them unless another role still has them.
            if (module == PermissionModule.RolesPermissions && permission != null
                && (permission.CanEdit || permission.FullAccess)
                && !(dto.CanEdit || dto.FullAccess))
            {
                // Other roles are checked for edit or full access on RolesPermissions. For
                // example, if role 1 is the only holder and the dto clears both CanEdit and
                // FullAccess, the update is refused.
                var anotherCanManage = await _db.Permissions.AsNoTracking().AnyAsync(p =>
                    p.RoleId != roleId && p.Module == PermissionModule.RolesPermissions
                    && (p.CanEdit || p.FullAccess), ct);

                if (!anotherCanManage)
                    throw new InvalidOperationException("This is the last role with edit rights on Roles & Permissions - removing it would lock everyone out of ever managing permissions again. Grant edit rights to another role first.");
            }

            // If no record exists, a new one is added and tracked, and its Id is assigned when it
            // is saved.
            if (permission == null)
            {
                permission = new Permission { RoleId = roleId, Module = module };
                _db.Permissions.Add(permission);
            }

            // All eight flags are overwritten from the dto rather than merged, so any flag left
            // false in the dto is revoked.
            permission.CanView = dto.CanView;
            permission.CanAdd = dto.CanAdd;
            permission.CanEdit = dto.CanEdit;
            permission.CanDelete = dto.CanDelete;
            permission.CanApprove = dto.CanApprove;
            permission.CanPrint = dto.CanPrint;
            permission.CanExport = dto.CanExport;
            permission.FullAccess = dto.FullAccess;

            await _db.SaveChangesAsync(ct);
        }

        public async Task<IReadOnlyDictionary<PermissionModule, PermissionFlagsDto>> GetPermissionsForUserAsync(int userId, CancellationToken ct = default)
        {
            var user = await _db.Users.AsNoTracking()
                .Include(u => u.Role)
                .FirstOrDefaultAsync(u => u.Id == userId, ct);

            // An unknown user gets an empty map, meaning no access to any module.
            if (user == null) return new Dictionary<PermissionModule, PermissionFlagsDto>();

            // Role rules apply on top of stored permissions, so the UI stays honest even
            // if something stored an impossible combination at some point.
            var stored = await _db.Permissions.AsNoTracking().Where(p => p.RoleId == user.RoleId).ToListAsync(ct);

            // Modules with no stored record, or that MayHold rejects for the role name, are left
            // out of the dictionary. Duplicate module records would make ToDictionary throw.
            return stored
                .Where(p => RoleRules.MayHold(user.Role?.Name, p.Module))
                .ToList()
                .ToDictionary(p => p.Module, p => new PermissionFlagsDto(p.CanView, p.CanAdd, p.CanEdit, p.CanDelete,
                    p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess));
        }
    }
}
