using DatabaseChat.Domain.UserAggregate;
using DatabaseChat.Security;
using Microsoft.EntityFrameworkCore;

namespace DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context
{
    /// <summary>
    /// The program's own database: the one context the migrations in this assembly belong to. It
    /// holds the users (AspNetUsers) and the encryption keys (security."EncryptionKeys"); the other
    /// tables are reached through its connection with plain SQL.
    /// </summary>
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        public DbSet<User> Users => Set<User>();

        public DbSet<EncryptionKeyEntity> EncryptionKeys => Set<EncryptionKeyEntity>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>().ToTable("AspNetUsers");

            var entity = modelBuilder.Entity<EncryptionKeyEntity>();
            entity.ToTable("EncryptionKeys", "security");
            entity.HasKey(static x => x.KeyId);
        }
    }
}
