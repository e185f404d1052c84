-- Tables read by the logic layer (time.track.logic). Plain form: one table per record, no seed rows.
CREATE TABLE IF NOT EXISTS users (id_users uuid PRIMARY KEY, login text NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS department (id_department uuid PRIMARY KEY, code text NOT NULL DEFAULT '', name text NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS employee (
    id_employees uuid PRIMARY KEY, rh_employee_number text NOT NULL DEFAULT '', number int NOT NULL DEFAULT 0,
    name text NOT NULL DEFAULT '', notes text, id_department uuid REFERENCES department, company_number text,
    company_name text, min_extra_hours_to_export int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS type_extra_hours (
    id_type_extra_hours uuid PRIMARY KEY, code text NOT NULL DEFAULT '', description text NOT NULL DEFAULT '',
    factor numeric NOT NULL DEFAULT 0, ignore_approved boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS extra_hour (
    id uuid PRIMARY KEY, id_employees uuid NOT NULL REFERENCES employee, id_type_extra_hours uuid NOT NULL,
    date timestamp NOT NULL, date_of_proccess timestamp NOT NULL, quantity numeric NOT NULL);
CREATE TABLE IF NOT EXISTS work_resume (
    id uuid PRIMARY KEY, id_employee uuid NOT NULL REFERENCES employee, date timestamp NOT NULL,
    markings_approved boolean NOT NULL DEFAULT false, hours_approved boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS absence_reason (
    id_reasons uuid PRIMARY KEY, code text NOT NULL DEFAULT '', name text NOT NULL DEFAULT '',
    abbreviation text NOT NULL DEFAULT '', description text NOT NULL DEFAULT '',
    exported_in_days boolean NOT NULL DEFAULT false, group_on_export boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS absence (
    id uuid PRIMARY KEY, id_employee uuid NOT NULL REFERENCES employee, id_reasons uuid NOT NULL REFERENCES absence_reason,
    start_date timestamp NOT NULL, end_date timestamp NOT NULL, hours int NOT NULL DEFAULT 0, minutes int NOT NULL DEFAULT 0,
    integrated_in_ext_hrs int NOT NULL DEFAULT 0, last int NOT NULL DEFAULT 1, approved boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS vacation (
    id uuid PRIMARY KEY, id_employees uuid NOT NULL REFERENCES employee, start_date timestamp NOT NULL,
    end_date timestamp NOT NULL, number_days double precision NOT NULL DEFAULT 0, state int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS schedule (
    id_employee uuid NOT NULL REFERENCES employee, date date NOT NULL, min_work_hours time NOT NULL,
    PRIMARY KEY (id_employee, date));
CREATE TABLE IF NOT EXISTS parameters (vacations_code text);
CREATE TABLE IF NOT EXISTS system_audit (
    id serial PRIMARY KEY, id_action text NOT NULL, desc_pt text, desc_en text, desc_fr text, desc_es text,
    id_user text, origin text, created timestamp NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS export_model_group (id uuid PRIMARY KEY, name text NOT NULL, active boolean NOT NULL DEFAULT true);
CREATE TABLE IF NOT EXISTS export_model (
    id uuid PRIMARY KEY, id_export_model_group uuid NOT NULL REFERENCES export_model_group, entity_type text,
    output_format text NOT NULL DEFAULT 'txt', file_name_pattern text, encoding text, new_line text,
    has_header boolean NOT NULL DEFAULT false, delimiter text, sheet_name text, decimal_separator text,
    quote_mode text, active boolean NOT NULL DEFAULT true);
CREATE TABLE IF NOT EXISTS export_model_field (
    id uuid PRIMARY KEY, id_export_model uuid NOT NULL REFERENCES export_model, field_key text,
    field_order int NOT NULL, header_text text, default_value text, format_string text,
    trim boolean NOT NULL DEFAULT false, fixed_width int, pad_direction text, pad_char text,
    min_length int, max_length int, active boolean NOT NULL DEFAULT true);
