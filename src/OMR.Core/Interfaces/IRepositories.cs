/*
 * Declares the persistence contracts the core works against, one interface per stored entity. Most
 * follow the same shape: lookup by integer id, a list query with optional filters defaulting to
 * null, Insert returning an int, Update with the whole entity, and Delete by id. The settings,
 * user and audit repositories depart from that shape and expose only the operations listed on
 * them. Sheet storage also carries the per-sheet answers and scores, readable by sheet, exam or
 * batch, and a bulk save for recognition output. Implementations and their storage are not part of
 * these contracts.
 */
using System.Collections.Generic;
using OMR.Core.Entities;

namespace OMR.Core.Interfaces
{
    public interface ISubjectRepository
    {
        Subject GetById(int id);
        List<Subject> GetAll(string search = null);
        int Insert(Subject subject);
        void Update(Subject subject);
        void Delete(int id);
    }

    public interface IStudentRepository
    {
        Student GetById(int id);
        Student GetByCode(string code);
        /// <summary>
        /// Every filter is optional and defaults to null, so callers pass only the ones they need.
        /// </summary>
        List<Student> GetAll(string search = null, string className = null, string grade = null, string section = null);
        List<string> GetClassNames();
        int Insert(Student student);
        void Update(Student student);
        void Delete(int id);
        /// <summary>
        /// Takes any enumerable of students and returns an int.
        /// </summary>
        int BulkInsert(IEnumerable<Student> students);
    }

    public interface ITeacherRepository
    {
        Teacher GetById(int id);
        List<Teacher> GetAll(string search = null);
        int Insert(Teacher teacher);
        void Update(Teacher teacher);
        void Delete(int id);
    }

    public interface IClassRepository
    {
        SchoolClass GetById(int id);
        List<SchoolClass> GetAll(string search = null);
        int Insert(SchoolClass cls);
        void Update(SchoolClass cls);
        void Delete(int id);
    }

    public interface ITemplateRepository
    {
        Template GetById(int id);
        List<Template> GetAll(string search = null);
        int Insert(Template template);
        void Update(Template template);
        void Delete(int id);
    }

    public interface IExamRepository
    {
        Exam GetById(int id);
        List<Exam> GetAll(string search = null);
        int Insert(Exam exam);
        void Update(Exam exam);
        void Delete(int id);
        /// <summary>
        /// The answer key is read and saved by exam id as a whole set of entries, separately from
        /// the Exam entity itself.
        /// </summary>
        List<AnswerKeyEntry> GetAnswerKey(int examId);
        void SaveAnswerKey(int examId, IEnumerable<AnswerKeyEntry> entries);
    }

    public interface IBatchRepository
    {
        Batch GetById(int id);
        List<Batch> GetAll(int? examId = null);
        int Insert(Batch batch);
        void Update(Batch batch);
        void Delete(int id);
        /// <summary>
        /// Changes a batch's status by id alone, without loading or passing a full Batch object.
        /// </summary>
        void UpdateStatus(int id, BatchStatus status);
    }

    public interface ISheetRepository
    {
        Sheet GetById(int id);
        /// <summary>
        /// The status filter is nullable and defaults to null.
        /// </summary>
        List<Sheet> GetByBatch(int batchId, SheetStatus? status = null);
        List<Sheet> GetNeedingReview(int? examId = null);
        List<int> GetIssueSheetIds();
        int Insert(Sheet sheet);
        void Update(Sheet sheet);
        void Delete(int id);

        List<SheetAnswer> GetAnswers(int sheetId);
        void UpdateAnswer(SheetAnswer answer);

        Score GetScore(int sheetId);
        List<Score> GetScoresByExam(int examId);
        List<Score> GetScoresByBatch(int batchId);
        void SaveScore(Score score);

        /// <summary>
        /// يحفظ نتائج التعرّف للأوراق دفعة واحدة.
        /// </summary>
        void SaveRecognitionResults(IEnumerable<(Sheet sheet, List<SheetAnswer> answers, Score score)> results);

        (int total, int completed, int review, int error) GetCounters(int batchId);
    }

    public interface ISettingsRepository
    {
        /// <summary>
        /// The caller supplies the fallback value, which defaults to null.
        /// </summary>
        string Get(string key, string defaultValue = null);
        void Set(string key, string value);
        Dictionary<string, string> GetAll();
    }

    public interface IUserRepository
    {
        User GetById(int id);
        User GetByUsername(string username);
        List<User> GetAll();
        int Insert(User user);
        void Update(User user);
        /// <summary>
        /// Users are switched between active and inactive by id; the interface has no Delete
        /// member.
        /// </summary>
        void SetActive(int id, bool active);
        /// <summary>
        /// Returns an int count, which callers can check before changing or deactivating users with
        /// the Admin role.
        /// </summary>
        int CountAdmins();
    }

    public interface IAuditRepository
    {
        void Add(AuditEntry entry);
        /// <summary>
        /// The limit defaults to 500 entries, and the search text is optional.
        /// </summary>
        List<AuditEntry> GetRecent(int limit = 500, string search = null);
        /// <summary>يحذف كل السجل.</summary>
        int Clear();
    }
}
