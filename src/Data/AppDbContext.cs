using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BrameNex.Model;
using Microsoft.Data.Sqlite; // Keep for constructor with connection object

namespace BrameNex.Data
{
    /// <summary>
    /// EF Core database context for the application.
    /// Provides DbSet properties for all database tables and configures
    /// entity mappings, relationships, and indexes.
    /// </summary>
    public class AppDbContext : DbContext
    {
        // A private field to hold the connection FOR THIS CONTEXT INSTANCE.
        private readonly SqliteConnection _connection;

        // Track whether this context created and owns the connection
        private readonly bool _ownsConnection;

        // ===== Constructors =====

        /// <summary>
        /// Constructor preferred for wrapping an existing connection.
        /// 
        /// AppDbContextFactory should pass false since it manages pooled connections.
        /// The pool is responsible for disposing connections, not individual contexts.
        /// </summary>
        public AppDbContext(SqliteConnection connection, bool ownsConnection = false)
        {
            // Null is rejected here because OnConfiguring only calls UseSqlite when a connection
            // is held; a context built without one would have no provider.
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            // Defaults to false, so the caller keeps the connection open and disposes it; pooled
            // contexts rely on this so that disposing the context leaves the connection usable for
            // the next renter.
            _ownsConnection = ownsConnection;
        }

        /// <summary>
        /// Default constructor for EF Core tooling/configuration integrations.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
            // Contexts built from options never hold a connection, so Dispose has nothing extra to
            // release for them.
            _ownsConnection = false;
        }

        // ===== Resource Management =====

        /// <summary>
        /// Disposes the context and, if it owns the connection, the connection too.
        /// </summary>
        public override void Dispose()
        {
            // The base context is disposed first so EF has finished with the connection before it
            // may be closed below.
            base.Dispose();
            if (_ownsConnection)
            {
                _connection?.Dispose();
            }
        }


        /// <summary>
        /// Mirrors Dispose: the connection is released only when this instance owns it, after the
        /// base context is gone.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            if (_ownsConnection && _connection != null)
            {
                _connection.Dispose();
            }
        }




        // ===== DbSets - One per database table =====

        /// <summary>User account information with profile and privacy settings.</summary>
        public DbSet<User> Users { get; set; }

        /// <summary>Chat conversation headers (1-on-1 and groups).</summary>
        public DbSet<Conversation> Conversations { get; set; }

        /// <summary>Individual chat messages within conversations.</summary>
        public DbSet<Message> Messages { get; set; }

        /// <summary>Friend relationships between users.</summary>
        public DbSet<Friend> Friends { get; set; }

        /// <summary>Call history records.</summary>
        public DbSet<CallLog> CallLogs { get; set; }

        /// <summary>User device information.</summary>
        public DbSet<UserDevice> UserDevices { get; set; }

        /// <summary>Application settings.</summary>
        public DbSet<Setting> Settings { get; set; }

        /// <summary>Sticker catalog with categories.</summary>
        public DbSet<Sticker> Stickers { get; set; }

        /// <summary>Sticker category grouping.</summary>
        public DbSet<StickerCategory> StickerCategories { get; set; }

        /// <summary>Sticker pack definitions.</summary>
        public DbSet<StickerPack> StickerPacks { get; set; }

        /// <summary>Wallpaper data.</summary>
        public DbSet<Wallpaper> Wallpapers { get; set; }

        /// <summary>Announcements/notes for group conversations.</summary>
        public DbSet<GroupNote> GroupNotes { get; set; }

        /// <summary>Application version history.</summary>
        public DbSet<VersionInfo> Versions { get; set; }

        /// <summary>Video data for chat messages.</summary>
        public DbSet<Video> Videos { get; set; }

        /// <summary>Daily limits for users.</summary>
        public DbSet<DailyLimit> DailyLimits { get; set; }

        /// <summary>Current user identification.</summary>
        public DbSet<CurrentUsers> CurrentUsers { get; set; }

        /// <summary>Group encryption keys for group chats.</summary>
        public DbSet<GroupKey> GroupKeys { get; set; }

        /// <summary>Message reactions from users.</summary>
        public DbSet<Reaction> Reactions { get; set; }

        /// <summary>Garrito wallpapers.</summary>
        public DbSet<GarritoWallpaper> GarritoWallpapers { get; set; }

        /// <summary>User-selected Garrito wallpaper preferences.</summary>
        public DbSet<SelectedWallpaper> SelectedWallpapers { get; set; }

        /// <summary>Message delivery reports.</summary>
        public DbSet<MessageDeliveryReport> MessageDeliveryReports { get; set; }



        // ===== Model Configuration =====

        /// <summary>
        /// Configures database connection using the provided connection object.
        /// Only applies when the options are not already configured.
        /// </summary>
        /// <param name="optionsBuilder">Configuration builder for DbContext options.</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options passed through the options constructor take precedence; the held connection
            // is used only when nothing else configured the provider.
            if (!optionsBuilder.IsConfigured && _connection != null)
            {
                // Passing an existing connection object means EF will not open a new connection of
                // its own for this context.
                optionsBuilder.UseSqlite(_connection);
            }
        }

        /// <summary>
        /// Configures entity mappings, relationships, and indexes.
        /// </summary>
        /// <param name="modelBuilder">Builder for configuring the data model.</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Table names below are given explicitly, so they stay fixed even if DbSet property
            // names change.
            base.OnModelCreating(modelBuilder);

            // ===== User Entity =====
            modelBuilder.Entity<User>(entity =>
            {
                entity.ToTable("user");
                entity.HasKey(e => e.UserId);

                // Explicit column name
                entity.Property(e => e.UserId).HasColumnName("user_id");
                entity.HasIndex(e => e.UserNumber);
            });

            // ===== Conversation Entity =====
            modelBuilder.Entity<Conversation>(entity =>
            {
                entity.ToTable("conversations");
                entity.HasKey(e => e.Id);
                // Uniqueness is on the pair, so the same ChatId may appear once for each IsChatFor
                // value; inserting a duplicate pair fails with a constraint error.
                entity.HasIndex(e => new { e.ChatId, e.IsChatFor }).IsUnique();
                // The composite index already leads with ChatId; this single-column index is kept
                // alongside it.
                entity.HasIndex(e => e.ChatId);
                entity.HasIndex(e => e.Updated);
            });

            // ===== Message Entity =====
            modelBuilder.Entity<Message>(entity =>
            {
                entity.ToTable("messages");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => e.ConversationId);
                entity.HasIndex(e => e.Created);
                // Composite indexes for common query patterns
                entity.HasIndex(e => new { e.ConversationId, e.Created });
                entity.HasIndex(e => new { e.ConversationId, e.User });
                // Column order matters: this index helps only queries that filter on User first,
                // then RenderTime, IsDeleted and IsMsgDeleted.
                entity.HasIndex(e => new { e.User, e.RenderTime, e.IsDeleted, e.IsMsgDeleted });
            });

            // ===== Friend Entity =====
            modelBuilder.Entity<Friend>(entity =>
            {
                entity.ToTable("friends");
                entity.HasKey(e => e.FriendId);
                // One row per UserNumber and FriendOf pair; adding the same friendship twice for
                // the same owner violates this index.
                entity.HasIndex(e => new { e.UserNumber, e.FriendOf }).IsUnique();
                entity.HasIndex(e => e.UserNumber);
            });

            // ===== CallLog Entity =====
            modelBuilder.Entity<CallLog>(entity =>
            {
                entity.ToTable("callLogs");
                entity.HasKey(e => e.LogId);
                entity.HasIndex(e => e.Status);
            });

            // ===== CurrentUser Entity =====
            modelBuilder.Entity<CurrentUsers>(entity =>
            {
                entity.ToTable("currentUsers");
                // CurrentUserValue is the key, so each value can be stored only once.
                entity.HasKey(e => e.CurrentUserValue);
            });

            // ===== UserDevice Entity =====
            modelBuilder.Entity<UserDevice>(entity =>
            {
                entity.ToTable("userDevices");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => e.DeviceUdid);
            });

            // ===== Setting Entity =====
            modelBuilder.Entity<Setting>(entity =>
            {
                entity.ToTable("settings");
                entity.HasKey(e => e.Id);
                // A setting name is unique per SettingFor value, so saving the same name twice for
                // the same target must update the row rather than insert a new one.
                entity.HasIndex(e => new { e.SettingName, e.SettingFor }).IsUnique();
            });

            // ===== Sticker Entity =====
            modelBuilder.Entity<Sticker>(entity =>
            {
                entity.ToTable("stickers");
                entity.HasKey(e => e.StickerId);
                // StickerCode must be unique across all stickers; CategoryCode is indexed without
                // uniqueness because many stickers share a category.
                entity.HasIndex(e => e.StickerCode).IsUnique();
                entity.HasIndex(e => e.CategoryCode);
            });

            // ===== StickerCategory Entity =====
            modelBuilder.Entity<StickerCategory>(entity =>
            {
                entity.ToTable("stickerCategories");
                entity.HasKey(e => e.CategoryId);
                // Each category code exists once, which lets stickers and packs refer to a
                // category by its code.
                entity.HasIndex(e => e.CategoryCode).IsUnique();
            });

            // ===== StickerPack Entity =====
            modelBuilder.Entity<StickerPack>(entity =>
            {
                entity.ToTable("stickerPacks");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => e.CategoryCode);
            });

            // ===== Wallpaper Entity =====
            modelBuilder.Entity<Wallpaper>(entity =>
            {
                entity.ToTable("wallpapers");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => new { e.ChatId, e.IsWallpaperFor });
                entity.HasIndex(e => new { e.IsGlobal, e.IsWallpaperFor });
            });

            // ===== GroupNote Entity =====
            modelBuilder.Entity<GroupNote>(entity =>
            {
                entity.ToTable("groupNotes");
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => e.GroupId);
            });

            // ===== VersionInfo Entity =====
            modelBuilder.Entity<VersionInfo>(entity =>
            {
                entity.ToTable("versionInfo");
                // No HasKey is given here, so the key comes from EF conventions on VersionInfo;
                // Version itself is only required to be unique.
                entity.HasIndex(e => e.Version).IsUnique();
            });

            // ===== Video Entity =====
            modelBuilder.Entity<Video>(entity =>
            {
                entity.ToTable("videos");
                entity.HasKey(e => e.Id);
                // MsgCreated is unique, so at most one video row can exist for a given message
                // creation value.
                entity.HasIndex(e => e.MsgCreated).IsUnique();
            });

            // ===== DailyLimit Entity =====
            modelBuilder.Entity<DailyLimit>(entity =>
            {
                entity.ToTable("dailyLimits");

                // LimitId is the key and is generated by the database on insert, so new rows
                // should leave it unset.
                entity.HasKey(e => e.LimitId);

                // LimitId is autoincrement
                entity.Property(e => e.LimitId).ValueGeneratedOnAdd();

                // UserNumber is required
                entity.Property(e => e.UserNumber).IsRequired();
            });

            // ===== GroupKey Entity =====
            modelBuilder.Entity<GroupKey>(entity =>
            {
                entity.ToTable("groupKeys");
                // Created serves as the primary key, so two group keys with the same Created value
                // cannot both be stored.
                entity.HasKey(e => e.Created);
                entity.HasIndex(e => e.GroupId);
            });

            // ===== Reaction Entity =====
            modelBuilder.Entity<Reaction>(entity =>
            {
                entity.ToTable("reactions");
                // A user can hold one reaction per message, conversation and ReactionFor value; a
                // repeat insert with the same four values is rejected.
                entity.HasKey(e => new { e.MessageId, e.ConversationId, e.Sender, e.ReactionFor });  // Composite key
                // Matches the leading two key columns, for loading all reactions of one message.
                entity.HasIndex(e => new { e.MessageId, e.ConversationId });
                entity.HasIndex(e => e.ConversationId);
            });

            // ===== MessageDeliveryReport Entity =====
            modelBuilder.Entity<MessageDeliveryReport>(entity =>
            {
                entity.ToTable("messageDeliveryReports");
                // Reports are keyed by Key; MessageId and ChatId are indexed but not unique, so a
                // message may have many reports.
                entity.HasKey(e => e.Key);
                entity.HasIndex(e => e.MessageId);
                entity.HasIndex(e => e.ChatId);
            });
        }
    }
}
