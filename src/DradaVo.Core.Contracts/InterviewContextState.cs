/*
 * Snapshot of interview settings: target company, role, coding language, premise, and resume
 * status flags.
 */
namespace DradaVo.Core.Contracts;

public sealed record InterviewContextState(
    string TargetCompany,
    string TargetRole,
    string CodingLanguage,
    string InterviewPremise,
    string? ResumeFileName,
    bool HasResume,
    bool IsImportingResume);
