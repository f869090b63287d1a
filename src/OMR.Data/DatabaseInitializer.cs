/*
 * Creates or upgrades the SQLite schema and seeds default settings over a single connection.
 * Initialize switches the file to WAL journaling, runs the CREATE IF NOT EXISTS script, brings
 * older files up to the current version, then inserts missing settings. The script only creates
 * tables that are absent, so an existing file keeps its old table shapes and relies on the
 * migration step for new columns. The highest version recorded in SchemaVersions decides which
 * migration steps run.
 */
using System;
using System.Data;
using System.IO;
using Dapper;
using OMR.Common.Logging;

namespace OMR.Data
{
    public class DatabaseInitializer
    {
        private readonly IConnectionFactory _factory;
        /// <summary>
        /// This version is written to SchemaVersions after any upgrade. SchemaSql must always
        /// describe this version's full layout, because a new, empty file records this number
        /// directly without running any migration step.
        /// </summary>
        private const int CurrentSchemaVersion = 3;
        /// <summary>
        /// Deleting an exam cascades to its answer keys. Deleting a batch cascades to its sheets,
        /// and a sheet to its answers and its single score row (Scores.SheetId is unique). Teacher,
        /// subject, class and student references are set to NULL on delete. These actions take
        /// effect only while foreign keys are on, which the connection factory sets.
        /// </summary>
        private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS SchemaVersions (
    Version     INTEGER PRIMARY KEY,
    AppliedAt   TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Users (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Username     TEXT NOT NULL UNIQUE COLLATE NOCASE,
    PasswordHash TEXT NOT NULL,
    FullName     TEXT NOT NULL,
    Role         INTEGER NOT NULL DEFAULT 1,
    IsActive     INTEGER NOT NULL DEFAULT 1,
    CreatedAt    TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Students (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Code      TEXT NOT NULL UNIQUE,
    Name      TEXT NOT NULL,
    Grade     TEXT,
    Section   TEXT,
    ClassName TEXT,
    IsActive  INTEGER NOT NULL DEFAULT 1,
    CreatedAt TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Students_Code  ON Students(Code);
CREATE INDEX IF NOT EXISTS IX_Students_Class ON Students(ClassName);

CREATE TABLE IF NOT EXISTS Teachers (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT NOT NULL,
    Phone    TEXT,
    Email    TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Subjects (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Name      TEXT NOT NULL,
    Code      TEXT,
    TeacherId INTEGER REFERENCES Teachers(Id) ON DELETE SET NULL,
    IsActive  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Classes (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    Name     TEXT NOT NULL,
    Grade    TEXT,
    Section  TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Templates (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Name        TEXT NOT NULL,
    PaperSize   INTEGER NOT NULL DEFAULT 0,
    Orientation INTEGER NOT NULL DEFAULT 0,
    ProjectJson TEXT,
    OutputDir   TEXT,
    IsGenerated INTEGER NOT NULL DEFAULT 0,
    Version     INTEGER NOT NULL DEFAULT 1,
    CreatedAt   TEXT NOT NULL,
    ModifiedAt  TEXT
);

CREATE TABLE IF NOT EXISTS Exams (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TemplateId        INTEGER NOT NULL REFERENCES Templates(Id),
    Title             TEXT NOT NULL,
    SubjectId         INTEGER REFERENCES Subjects(Id) ON DELETE SET NULL,
    ClassId           INTEGER REFERENCES Classes(Id) ON DELETE SET NULL,
    TeacherId         INTEGER REFERENCES Teachers(Id) ON DELETE SET NULL,
    ExamDate          TEXT NOT NULL,
    ScoringPolicyJson TEXT,
    TotalMarks        REAL NOT NULL DEFAULT 100,
    CreatedAt         TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Exams_Template ON Exams(TemplateId);

CREATE TABLE IF NOT EXISTS AnswerKeys (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    ExamId         INTEGER NOT NULL REFERENCES Exams(Id) ON DELETE CASCADE,
    QuestionNo     INTEGER NOT NULL,
    CorrectOptions TEXT NOT NULL,
    Weight         REAL NOT NULL DEFAULT 1,
    NegativeMark   REAL NOT NULL DEFAULT 0,
    IsCancelled    INTEGER NOT NULL DEFAULT 0,
    UNIQUE(ExamId, QuestionNo)
);

CREATE TABLE IF NOT EXISTS Batches (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    ExamId       INTEGER NOT NULL REFERENCES Exams(Id),
    Name         TEXT NOT NULL,
    SourceFolder TEXT,
    SheetCount   INTEGER NOT NULL DEFAULT 0,
    Status       INTEGER NOT NULL DEFAULT 0,
    CreatedAt    TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Batches_Exam ON Batches(ExamId);

CREATE TABLE IF NOT EXISTS Sheets (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    BatchId        INTEGER NOT NULL REFERENCES Batches(Id) ON DELETE CASCADE,
    ExamId         INTEGER NOT NULL REFERENCES Exams(Id),
    StudentId      INTEGER REFERENCES Students(Id) ON DELETE SET NULL,
    ImageOriginal  TEXT NOT NULL,
    ImageProcessed TEXT,
    Barcode        TEXT,
    OcrName        TEXT,
    Status         INTEGER NOT NULL DEFAULT 0,
    ConfidenceAvg  REAL NOT NULL DEFAULT 0,
    RawJson        TEXT,
    ErrorMessage   TEXT,
    RecognizedAt   TEXT
);
CREATE INDEX IF NOT EXISTS IX_Sheets_Batch   ON Sheets(BatchId);
CREATE INDEX IF NOT EXISTS IX_Sheets_Exam    ON Sheets(ExamId);
CREATE INDEX IF NOT EXISTS IX_Sheets_Status  ON Sheets(Status);
CREATE INDEX IF NOT EXISTS IX_Sheets_Student ON Sheets(StudentId);

CREATE TABLE IF NOT EXISTS SheetAnswers (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    SheetId        INTEGER NOT NULL REFERENCES Sheets(Id) ON DELETE CASCADE,
    QuestionNo     INTEGER NOT NULL,
    MarkedOptions  TEXT NOT NULL DEFAULT '',
    IsCorrect      INTEGER NOT NULL DEFAULT 0,
    Confidence     REAL NOT NULL DEFAULT 1,
    Flagged        INTEGER NOT NULL DEFAULT 0,
    ManuallyEdited INTEGER NOT NULL DEFAULT 0,
    UNIQUE(SheetId, QuestionNo)
);

CREATE TABLE IF NOT EXISTS Scores (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    SheetId      INTEGER NOT NULL UNIQUE REFERENCES Sheets(Id) ON DELETE CASCADE,
    ExamId       INTEGER NOT NULL REFERENCES Exams(Id),
    RawScore     REAL NOT NULL DEFAULT 0,
    MaxScore     REAL NOT NULL DEFAULT 0,
    EssayScore   REAL NOT NULL DEFAULT 0,
    Percentage   REAL NOT NULL DEFAULT 0,
    Grade        TEXT,
    CorrectCount INTEGER NOT NULL DEFAULT 0,
    WrongCount   INTEGER NOT NULL DEFAULT 0,
    BlankCount   INTEGER NOT NULL DEFAULT 0,
    MultiCount   INTEGER NOT NULL DEFAULT 0,
    FinalizedBy  TEXT,
    FinalizedAt  TEXT
);
CREATE INDEX IF NOT EXISTS IX_Scores_Exam ON Scores(ExamId);

CREATE TABLE IF NOT EXISTS AuditLog (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    UserId     INTEGER,
    Username   TEXT,
    Action     TEXT NOT NULL,
    EntityType TEXT,
    EntityId   INTEGER,
    Timestamp  TEXT NOT NULL,
    Details    TEXT
);
CREATE INDEX IF NOT EXISTS IX_Audit_Time ON AuditLog(Timestamp);

CREATE TABLE IF NOT EXISTS Settings (
    [Key] TEXT PRIMARY KEY,
    Value TEXT
);
";

        public DatabaseInitializer(IConnectionFactory factory)
        {
            _factory = factory;
        }

        public void Initialize()
        {
            using (var conn = _factory.Open())
            {
                // WAL mode is stored in the database file itself, so it persists for later
                // connections; it also creates the -wal and -shm side files that the backup
                // restore deletes.
                conn.Execute("PRAGMA journal_mode=WAL;");
                // All statements in the script run in one call, and it can be repeated because
                // each statement is guarded by IF NOT EXISTS.
                conn.Execute(SchemaSql);
                ApplyMigrations(conn);
                SeedDefaults(conn);
            }
            Log.Info("تمت تهيئة قاعدة البيانات: {Path}", _factory.DatabaseFile);
        }

        private void ApplyMigrations(IDbConnection conn)
        {
            int current = conn.ExecuteScalar<int?>("SELECT MAX(Version) FROM SchemaVersions") ?? 0;
            if (current >= CurrentSchemaVersion) return;

            // يُعاد بناء جدول الفصول بإسقاطه؛ ولو بقيت المفاتيح الخارجية مفعّلة لفرّغ الإسقاط ClassId في Exams
            conn.Execute("PRAGMA foreign_keys=OFF;");
            using (var tx = conn.BeginTransaction())
            {
                // Steps run only for files that already carry a version (current > 0), since a new
                // file got the latest columns from SchemaSql. For example, a file at version 1
                // runs both blocks, and one at version 2 runs only the version 3 block.
                if (current < 2 && current > 0)
                    conn.Execute("ALTER TABLE Scores ADD COLUMN EssayScore REAL NOT NULL DEFAULT 0", transaction: tx);
                if (current < 3 && current > 0)
                {
                    conn.Execute("ALTER TABLE Students ADD COLUMN Grade TEXT", transaction: tx);
                    conn.Execute("ALTER TABLE Students ADD COLUMN Section TEXT", transaction: tx);
                    // Classes is rebuilt by copy, drop and rename, keeping each Id so
                    // Exams.ClassId values still match. Only Id, Name, Grade and IsActive are
                    // copied, so Section starts as NULL for every existing class.
                    conn.Execute(@"
                        CREATE TABLE Classes_v3 (
                            Id       INTEGER PRIMARY KEY AUTOINCREMENT,
                            Name     TEXT NOT NULL,
                            Grade    TEXT,
                            Section  TEXT,
                            IsActive INTEGER NOT NULL DEFAULT 1
                        );
                        INSERT INTO Classes_v3 (Id, Name, Grade, IsActive)
                            SELECT Id, Name, Grade, IsActive FROM Classes;
                        DROP TABLE Classes;
                        ALTER TABLE Classes_v3 RENAME TO Classes;", transaction: tx);
                }
                // Only one row, for CurrentSchemaVersion, is written even when several steps ran,
                // so an upgrade from 1 to 3 leaves no row for version 2. The timestamp is local
                // time.
                conn.Execute("INSERT INTO SchemaVersions(Version, AppliedAt) VALUES (@v, @t)",
                    new { v = CurrentSchemaVersion, t = DateTime.Now }, transaction: tx);
                tx.Commit();
            }
            // Turns enforcement back on for this connection after the commit; other connections
            // set it themselves in the factory.
            conn.Execute("PRAGMA foreign_keys=ON;");
            Log.Db("ترقية المخطط", $"من الإصدار {current} إلى {CurrentSchemaVersion}");
        }

        private void SeedDefaults(IDbConnection conn)
        {
            // INSERT OR IGNORE skips any key already present, so values a user has changed survive
            // later starts and only newly added keys are filled in.
            conn.Execute(@"INSERT OR IGNORE INTO Settings ([Key], Value) VALUES
                  ('Parallelism', ''),
                  ('ReviewConfidenceThreshold', '0.60'),
                  ('RecognitionFillThreshold', '35'),
                  ('ScanDpi', '300'),
                  ('DarkMode', '0'),
                  ('KeepOriginalImages', '1'),
                  ('AutoBackupOnExit', '1'),
                  ('PreprocessImages', '0')");
        }
    }
}
