/*
 * Exercises the data repositories against a fresh school database: students, teachers, subjects
 * and classes, users, templates with exams and answer keys, batches with sheets and scores,
 * settings and the audit log. It also upgrades a hand-built version-2 schema. The tests cover
 * filters and searches, joined display columns such as teacher or exam names, cascades and SET
 * NULL on delete, deletes refused while a row is still referenced, and writes that replace rather
 * than duplicate.
 */
using Dapper;
using OMR.Core.Entities;
using OMR.Data;
using OMR.Data.Repositories;
using OMR.Data.Services;
using Xunit;

namespace OMR.Tests.Data
{
    public class RepositoryTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so each test gets its own database
        /// from NewSchool and sees no other test's rows.
        /// </summary>
        private readonly ConnectionFactory _db = TestWorkspace.NewSchool();

        [Fact]
        public void Students_filter_search_and_bulk_import_skip_existing_codes()
        {
            var repo = new StudentRepository(_db);
            var created = new DateTime(2024, 3, 5, 10, 30, 0);
            int id = repo.Insert(new Student { Code = "100", Name = "أحمد علي", Grade = "الأول", Section = "أ", ClassName = "1أ", CreatedAt = created });

            // Code 100 already exists, so BulkInsert skips that row and reports 2 added.
            int added = repo.BulkInsert(new[]
            {
                new Student { Code = "100", Name = "مكرر" },
                new Student { Code = "101", Name = "سارة محمد", Grade = "الأول", Section = "ب", ClassName = "1ب" },
                new Student { Code = "200", Name = "خالد", Grade = "الثاني", Section = "أ", ClassName = "2أ", IsActive = false },
            });
            Assert.Equal(2, added);

            var s = repo.GetById(id);
            // CreatedAt comes back exactly as stored, and IsActive is true when not set.
            Assert.Equal(("أحمد علي", created, true), (s.Name, s.CreatedAt, s.IsActive));
            // An explicit IsActive = false survives BulkInsert.
            Assert.False(repo.GetByCode("200").IsActive);
            Assert.Equal(new[] { "101" }, repo.GetAll("سارة").Select(x => x.Code));
            Assert.Equal(new[] { "100", "101" }, repo.GetAll(grade: "الأول").Select(x => x.Code));
            Assert.Equal(new[] { "100", "200" }, repo.GetAll(section: "أ").Select(x => x.Code));
            // The search text and the class filter combine; only student 200 satisfies both.
            Assert.Equal(new[] { "200" }, repo.GetAll("2", className: "2أ").Select(x => x.Code));
            // Filters are ANDed: 100 is in section أ but class 1أ, and 101 is in 1ب but section ب,
            // so nothing matches all three.
            Assert.Empty(repo.GetAll(grade: "الأول", section: "أ", className: "1ب"));
            Assert.Equal(new[] { "1أ", "1ب", "2أ" }, repo.GetClassNames());

            s.Name = "أحمد علي حسن"; s.ClassName = "2أ";
            repo.Update(s);
            // Moving student 100 into 2أ leaves two students in that class.
            Assert.Equal(2, repo.GetAll(className: "2أ").Count);
            repo.Delete(id);
            // After Delete, GetByCode returns null rather than throwing.
            Assert.Null(repo.GetByCode("100"));
        }

        [Fact]
        public void Teachers_subjects_and_classes_round_trip()
        {
            var teachers = new TeacherRepository(_db);
            var subjects = new SubjectRepository(_db);
            var classes = new ClassRepository(_db);
            int t = teachers.Insert(new Teacher { Name = "أ. منى", Phone = "0500" });
            int sub = subjects.Insert(new Subject { Name = "رياضيات", Code = "MATH", TeacherId = t });
            int c = classes.Insert(new SchoolClass { Name = "1أ", Grade = "الأول", Section = "أ" });
            // This student's ClassName equals the class's Name, and the class reports a
            // StudentCount of 1 below.
            new StudentRepository(_db).Insert(new Student { Code = "1", Name = "طالب", ClassName = "1أ" });

            // GetById fills TeacherName from the linked teacher row.
            Assert.Equal("أ. منى", subjects.GetById(sub).TeacherName);
            // The search matches the partial code "MAT".
            Assert.Equal(new[] { "MATH" }, subjects.GetAll("MAT").Select(x => x.Code));
            Assert.Equal(1, classes.GetAll("الأول").Single().StudentCount);
            Assert.Single(teachers.GetAll("منى"));

            var teacher = teachers.GetById(t); teacher.IsActive = false; teachers.Update(teacher);
            var cls = classes.GetById(c); cls.Section = "ب"; classes.Update(cls);
            Assert.False(teachers.GetById(t).IsActive);
            Assert.Equal("ب", classes.GetById(c).Section);

            teachers.Delete(t);
            Assert.Null(subjects.GetById(sub).TeacherId);   // ON DELETE SET NULL
            subjects.Delete(sub); classes.Delete(c);
            Assert.Empty(subjects.GetAll());
            Assert.Empty(classes.GetAll());
        }

        [Fact]
        public void Upgrading_a_version_2_database_keeps_the_class_of_each_exam()
        {
            // A plain database file in a new folder, not NewSchool, so the test can lay down the
            // old schema itself.
            var db = new ConnectionFactory(Path.Combine(TestWorkspace.NewFolder(), "omr.db"));
            using (var conn = db.Open())
                conn.Execute(@"CREATE TABLE SchemaVersions (Version INTEGER PRIMARY KEY, AppliedAt TEXT NOT NULL);
                    INSERT INTO SchemaVersions VALUES (2, '2024-09-01');
                    CREATE TABLE Students (Id INTEGER PRIMARY KEY AUTOINCREMENT, Code TEXT NOT NULL UNIQUE, Name TEXT NOT NULL, ClassName TEXT);
                    CREATE TABLE Classes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Grade TEXT, IsActive INTEGER NOT NULL DEFAULT 1);
                    CREATE TABLE Exams (Id INTEGER PRIMARY KEY AUTOINCREMENT, TemplateId INTEGER, ClassId INTEGER REFERENCES Classes(Id) ON DELETE SET NULL);
                    INSERT INTO Classes (Name, Grade) VALUES ('1أ', 'الأول');
                    INSERT INTO Exams (TemplateId, ClassId) VALUES (1, 1);");

            // Initialize finds version 2 in SchemaVersions and must upgrade the tables without
            // losing the exam's link to class 1.
            new DatabaseInitializer(db).Initialize();

            using (var conn = db.Open())
                Assert.Equal(1L, conn.ExecuteScalar<long?>("SELECT ClassId FROM Exams"));
            var cls = new ClassRepository(db).GetById(1);
            // IsActive reads true from the old table's DEFAULT 1.
            Assert.Equal(("1أ", "الأول", true), (cls.Name, cls.Grade, cls.IsActive));
        }

        [Fact]
        public void Users_lookup_update_and_count_active_admins()
        {
            var users = new UserRepository(_db);
            int a = users.Insert(new User { Username = "Admin", PasswordHash = "h", FullName = "المدير", Role = UserRole.Admin });
            int b = users.Insert(new User { Username = "op", PasswordHash = "h", FullName = "مشغّل", Role = UserRole.Operator });
            // Only one of the two users is an admin at this point.
            Assert.Equal(1, users.CountAdmins());

            // Username lookup ignores case: "OP" finds "op".
            var op = users.GetByUsername("OP");
            Assert.Equal((b, UserRole.Operator, true), (op.Id, op.Role, op.IsActive));
            op.Role = UserRole.Admin; op.FullName = "مشرف ثان";
            users.Update(op);
            Assert.Equal(2, users.CountAdmins());
            // Deactivating the first admin lowers the count, so CountAdmins counts only active
            // admins.
            users.SetActive(a, false);
            Assert.Equal(1, users.CountAdmins());
            Assert.False(users.GetById(a).IsActive);
            Assert.Equal(new[] { "Admin", "op" }, users.GetAll().Select(u => u.Username));
        }

        [Fact]
        public void Templates_and_exams_with_answer_keys_refuse_deletes_while_in_use()
        {
            var templates = new TemplateRepository(_db);
            var exams = new ExamRepository(_db);
            var batches = new BatchRepository(_db);
            int t = templates.Insert(new Template { Name = "نموذج 40", PaperSize = PaperSize.Letter, Orientation = PageOrientation.Landscape, ProjectJson = "{}" });
            var tpl = templates.GetById(t);
            // A new template starts at Version 1 with no ModifiedAt.
            Assert.Equal((PaperSize.Letter, PageOrientation.Landscape, 1, (DateTime?)null), (tpl.PaperSize, tpl.Orientation, tpl.Version, tpl.ModifiedAt));
            tpl.Version++; tpl.IsGenerated = true; tpl.OutputDir = "/out";
            templates.Update(tpl);
            tpl = templates.GetAll("40").Single();
            Assert.Equal((2, true, "/out"), (tpl.Version, tpl.IsGenerated, tpl.OutputDir));
            // Update stamps ModifiedAt.
            Assert.NotNull(tpl.ModifiedAt);

            int e = exams.Insert(new Exam { Title = "اختبار الفصل", TemplateId = t, ExamDate = new DateTime(2025, 1, 20), TotalMarks = 40 });
            // Entries are given out of order, and GetAnswerKey returns them sorted by QuestionNo.
            exams.SaveAnswerKey(e, new[]
            {
                new AnswerKeyEntry { QuestionNo = 2, CorrectOptions = "AB", Weight = 2, NegativeMark = 0.5 },
                new AnswerKeyEntry { QuestionNo = 1, CorrectOptions = "C", IsCancelled = true },
            });
            exams.SaveAnswerKey(e, exams.GetAnswerKey(e));   // re-saving replaces, doesn't duplicate
            var key = exams.GetAnswerKey(e);
            Assert.Equal(new[] { 1, 2 }, key.Select(k => k.QuestionNo));
            Assert.True(key[0].IsCancelled);
            Assert.Equal(("AB", 2.0, 0.5), (key[1].CorrectOptions, key[1].Weight, key[1].NegativeMark));
            var exam = exams.GetAll("الفصل").Single();
            Assert.Equal(("نموذج 40", new DateTime(2025, 1, 20), 40.0), (exam.TemplateName, exam.ExamDate, exam.TotalMarks));

            // Template delete is refused while an exam references it, with a message that mentions
            // the template.
            var ex = Assert.Throws<InvalidOperationException>(() => templates.Delete(t));
            Assert.Contains("القالب", ex.Message);
            int b = batches.Insert(new Batch { ExamId = e, Name = "دفعة" });
            // The exam is likewise refused while a batch belongs to it, so deletes must go batch,
            // exam, then template.
            Assert.Throws<InvalidOperationException>(() => exams.Delete(e));
            batches.Delete(b);
            exams.Delete(e);
            Assert.Empty(exams.GetAnswerKey(e));   // cascade
            templates.Delete(t);
            Assert.Null(templates.GetById(t));
        }

        [Fact]
        public void Batches_and_sheets_save_results_scores_and_counters()
        {
            int t = new TemplateRepository(_db).Insert(new Template { Name = "ق" });
            int e = new ExamRepository(_db).Insert(new Exam { Title = "امتحان", TemplateId = t });
            int st = new StudentRepository(_db).Insert(new Student { Code = "7", Name = "ليلى" });
            var batches = new BatchRepository(_db);
            var sheets = new SheetRepository(_db);
            int b = batches.Insert(new Batch { ExamId = e, Name = "الدفعة 1", SheetCount = 5 });
            batches.UpdateStatus(b, BatchStatus.Processing);
            var batch = batches.GetAll(e).Single();
            Assert.Equal(("امتحان", BatchStatus.Processing, 5), (batch.ExamTitle, batch.Status, batch.SheetCount));

            // One sheet per status, so the status filters and counters below each have a known
            // count.
            var ids = new[] { SheetStatus.Pending, SheetStatus.Recognized, SheetStatus.NeedsReview, SheetStatus.Reviewed, SheetStatus.Error }
                .Select(s => sheets.Insert(new Sheet { BatchId = b, ExamId = e, ImageOriginal = "p.png", Status = s })).ToList();
            var sheet = sheets.GetById(ids[2]);
            sheet.StudentId = st; sheet.ConfidenceAvg = 0.5; sheet.RecognizedAt = new DateTime(2025, 2, 1, 8, 0, 0);
            // SaveRecognitionResults takes one tuple per sheet holding the updated sheet, its
            // answers and its score, and writes all three.
            sheets.SaveRecognitionResults(new[] { (sheet, new List<SheetAnswer>
            {
                new SheetAnswer { QuestionNo = 1, MarkedOptions = "A", IsCorrect = true },
                new SheetAnswer { QuestionNo = 2, MarkedOptions = "", Confidence = 0.3, Flagged = true },
            }, new Score { ExamId = e, RawScore = 1, MaxScore = 2, Percentage = 50, Grade = "ضعيف", CorrectCount = 1, BlankCount = 1 }) });

            sheet = sheets.GetById(ids[2]);
            // StudentName and StudentCode are joined from the linked student.
            Assert.Equal(("ليلى", "7", new DateTime(2025, 2, 1, 8, 0, 0)), (sheet.StudentName, sheet.StudentCode, sheet.RecognizedAt));
            var answers = sheets.GetAnswers(ids[2]);
            Assert.Equal((true, false), (answers[0].IsCorrect, answers[0].Flagged));
            Assert.Equal((0.3, true), (answers[1].Confidence, answers[1].Flagged));
            answers[1].MarkedOptions = "B"; answers[1].ManuallyEdited = true; answers[1].Flagged = false;
            // UpdateAnswer persists the new mark, the ManuallyEdited flag and the cleared Flagged
            // flag.
            sheets.UpdateAnswer(answers[1]);
            Assert.True(sheets.GetAnswers(ids[2])[1].ManuallyEdited);

            Assert.Equal(new[] { ids[2] }, sheets.GetIssueSheetIds());   // blank count
            // Only the sheet inserted as NeedsReview comes back.
            Assert.Equal(new[] { ids[2] }, sheets.GetNeedingReview(e).Select(s => s.Id));
            // GetByBatch filters by status: one Pending sheet plus one Error sheet.
            Assert.Equal(2, sheets.GetByBatch(b, SheetStatus.Pending).Count + sheets.GetByBatch(b, SheetStatus.Error).Count);

            var score = sheets.GetScore(ids[2]);
            score.EssayScore = 3; score.Percentage = 80; score.FinalizedBy = "admin";
            // The score already exists from recognition, so SaveScore updates that row, and each
            // read below sees the new essay score and finalizer.
            sheets.SaveScore(score);   // upsert
            Assert.Equal(("ليلى", 3.0, "admin"), (sheets.GetScoresByExam(e).Single().StudentName, sheets.GetScoresByBatch(b).Single().EssayScore, sheets.GetScore(ids[2]).FinalizedBy));

            // The first counter, named total, covers all five sheets.
            Assert.Equal((5, 2, 1, 1), sheets.GetCounters(b));
            sheets.Delete(ids[0]);
            Assert.Equal(4, sheets.GetCounters(b).total);
            // Deleting the batch also removes its sheets.
            batches.Delete(b);
            Assert.Empty(sheets.GetByBatch(b));
        }

        [Fact]
        public void Settings_and_audit_log()
        {
            var settings = new SettingsRepository(_db);
            // A fresh database already holds ReviewConfidenceThreshold, stored as the string
            // "0.60".
            Assert.Equal("0.60", settings.Get("ReviewConfidenceThreshold"));
            // Get returns the given fallback for a key with no row.
            Assert.Equal("x", settings.Get("Missing", "x"));
            settings.Set("ScanDpi", "600");
            settings.Set("Theme", "أزرق");
            Assert.Equal(("600", "أزرق"), (settings.GetAll()["ScanDpi"], settings.Get("Theme")));

            var audit = new AuditRepository(_db);
            var service = new AuditService(audit);
            service.Log("إضافة طالب", "Student", 5, "سارة");
            service.Log("حذف قالب", "Template", 7, "نموذج");
            // GetRecent lists the newest entry first.
            var recent = audit.GetRecent();
            Assert.Equal(new[] { "حذف قالب", "إضافة طالب" }, recent.Select(r => r.Action));
            Assert.Equal((5L, "Student"), (recent[1].EntityId, recent[1].EntityType));
            // Search matches the detail text passed as Log's last argument.
            Assert.Single(audit.GetRecent(search: "سارة"));
            // Clear returns the number of rows it removed.
            Assert.Equal(2, audit.Clear());
            Assert.Empty(audit.GetRecent());
        }
    }
}
