/*
 * Entity Framework context that exposes the encryption keys table and configures how
 * EncryptionKeyEntity maps to it.
 */
using DatabaseChat.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DatabaseChat.Persistence;

public sealed class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    public DbSet<EncryptionKeyEntity> EncryptionKeys => Set<EncryptionKeyEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        EntityTypeBuilder<EncryptionKeyEntity>? entity = modelBuilder.Entity<EncryptionKeyEntity>();
        // Keys live in the EncryptionKeys table under the security schema rather than the default
        // schema.
        _ = entity.ToTable("EncryptionKeys", "security");

        // KeyId is the primary key, capped at 100 characters; Algorithm is capped at 50, and key
        // material must be non-null.
        _ = entity.HasKey(static x => x.KeyId);
        _ = entity.Property(static x => x.KeyId).HasMaxLength(100);
        _ = entity.Property(static x => x.Algorithm).HasMaxLength(50);
        _ = entity.Property(static x => x.KeyMaterialBase64).IsRequired();

        // A composite index ordered IsActive then ActivatesUtc, plus a separate index on
        // RevokedUtc.
        _ = entity.HasIndex(static x => new { x.IsActive, x.ActivatesUtc });
        _ = entity.HasIndex(static x => x.RevokedUtc);
    }
}
