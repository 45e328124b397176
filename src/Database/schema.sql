-- Schemas and tables that the services read and write but do not create themselves.
-- Applied at every start; each statement is idempotent.
CREATE SCHEMA IF NOT EXISTS fennofen_core;
CREATE SCHEMA IF NOT EXISTS ai_analysis;
CREATE SCHEMA IF NOT EXISTS governance;

CREATE TABLE IF NOT EXISTS fennofen_core.projects (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    context_schema TEXT NOT NULL,
    source_system TEXT NOT NULL,
    source_organization TEXT,
    source_project_name TEXT,
    release_confidence INTEGER NOT NULL DEFAULT 50
);

CREATE TABLE IF NOT EXISTS fennofen_core.azure_devops_connections (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    organization_url TEXT NOT NULL,
    ado_project_name TEXT NOT NULL,
    auth_type TEXT NOT NULL,
    credential_secret TEXT,
    credential_status TEXT NOT NULL,
    last_successful_sync_at TIMESTAMPTZ,
    last_sync_watermark TIMESTAMPTZ,
    created_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS fennofen_core.jira_connections (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    site_url TEXT NOT NULL,
    jira_project_key TEXT NOT NULL,
    credential_email TEXT,
    credential_secret TEXT,
    credential_status TEXT NOT NULL,
    last_successful_sync_at TIMESTAMPTZ,
    last_sync_watermark TIMESTAMPTZ,
    created_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS fennofen_core.ingestion_runs (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    source_system TEXT NOT NULL,
    run_type TEXT NOT NULL,
    status TEXT NOT NULL,
    message TEXT,
    imported_artifact_count INTEGER NOT NULL DEFAULT 0,
    failed_artifact_count INTEGER NOT NULL DEFAULT 0,
    retryable_failure_count INTEGER NOT NULL DEFAULT 0,
    started_at TIMESTAMPTZ NOT NULL DEFAULT now(),
    completed_at TIMESTAMPTZ
);

CREATE TABLE IF NOT EXISTS fennofen_core.ingestion_run_failures (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    ingestion_run_id BIGINT NOT NULL REFERENCES fennofen_core.ingestion_runs(id) ON DELETE CASCADE,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    error_code TEXT NOT NULL,
    error_message TEXT NOT NULL,
    is_retryable BOOLEAN NOT NULL,
    retry_after TIMESTAMPTZ,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS ai_analysis.analysis_results (
    id UUID PRIMARY KEY DEFAULT gen_random_uuid(),
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    analysis_type TEXT NOT NULL,
    target_artifact_type TEXT NOT NULL,
    target_external_id TEXT NOT NULL,
    status TEXT NOT NULL,
    request_fingerprint TEXT NOT NULL,
    result JSONB NOT NULL,
    model_provider TEXT NOT NULL,
    model_name TEXT NOT NULL,
    token_usage JSONB NOT NULL DEFAULT '{}'::jsonb,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS ai_analysis.production_outcomes (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    release_id TEXT NOT NULL,
    outcome_type TEXT NOT NULL,
    description TEXT NOT NULL,
    severity TEXT,
    source_url TEXT,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- Nothing hands analysis result ids to callers, so feedback keeps the id it is given without a key.
CREATE TABLE IF NOT EXISTS ai_analysis.user_feedback (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    analysis_result_id UUID NOT NULL,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    user_id TEXT,
    feedback_type TEXT NOT NULL,
    rating INTEGER,
    comment TEXT,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS ai_analysis.ai_eval_suites (
    id UUID PRIMARY KEY,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    name TEXT NOT NULL,
    project_context_scope TEXT NOT NULL,
    status TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS ai_analysis.ai_eval_cases (
    id UUID PRIMARY KEY,
    suite_id UUID NOT NULL REFERENCES ai_analysis.ai_eval_suites(id) ON DELETE CASCADE,
    case_type TEXT NOT NULL,
    title TEXT NOT NULL,
    prompt TEXT NOT NULL,
    draft_pbi JSONB,
    expected_signals JSONB NOT NULL DEFAULT '[]'::jsonb,
    expected_source_types JSONB NOT NULL DEFAULT '[]'::jsonb,
    tags JSONB NOT NULL DEFAULT '[]'::jsonb,
    created_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

CREATE TABLE IF NOT EXISTS ai_analysis.ai_eval_runs (
    id UUID PRIMARY KEY,
    suite_id UUID NOT NULL REFERENCES ai_analysis.ai_eval_suites(id) ON DELETE CASCADE,
    project_id TEXT NOT NULL REFERENCES fennofen_core.projects(id) ON DELETE CASCADE,
    status TEXT NOT NULL,
    total_cases INTEGER NOT NULL,
    started_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp(),
    completed_at TIMESTAMPTZ
);

CREATE TABLE IF NOT EXISTS ai_analysis.ai_eval_results (
    id UUID PRIMARY KEY,
    run_id UUID NOT NULL REFERENCES ai_analysis.ai_eval_runs(id) ON DELETE CASCADE,
    case_id UUID NOT NULL REFERENCES ai_analysis.ai_eval_cases(id) ON DELETE CASCADE,
    status TEXT NOT NULL,
    final_score NUMERIC(7,2) NOT NULL,
    passed BOOLEAN NOT NULL,
    scores JSONB NOT NULL,
    judge_rationale TEXT NOT NULL,
    product_response JSONB,
    recommendations JSONB NOT NULL DEFAULT '[]'::jsonb,
    created_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp()
);

-- Audit events outlive the projects they tell of (a deletion is audited too), so no project key.
CREATE TABLE IF NOT EXISTS governance.audit_events (
    id BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    project_id TEXT,
    actor_id TEXT,
    action TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    entity_id TEXT,
    outcome TEXT NOT NULL,
    metadata JSONB NOT NULL DEFAULT '{}'::jsonb,
    created_at TIMESTAMPTZ NOT NULL DEFAULT now()
);
