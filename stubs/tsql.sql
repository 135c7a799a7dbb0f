-- Stand-in for SQL Server: the functions and the operator that the data layer's given SQL calls,
-- and citext, so that names compare without case as they did there.

CREATE EXTENSION IF NOT EXISTS citext;

-- 1 when the text reads as a number, else 0 (also for NULL).
CREATE OR REPLACE FUNCTION IsNumeric(pValue text) RETURNS int LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN pValue ~ '^\s*[-+]?([0-9]+\.?[0-9]*|\.[0-9]+)\s*$' THEN 1 ELSE 0 END $$;

CREATE OR REPLACE FUNCTION Replicate(pValue text, pCount int) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT repeat(pValue, pCount) $$;

-- SQL Server joins two texts with +.
CREATE OR REPLACE FUNCTION TextConcat(pLeft text, pRight text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT pLeft || pRight $$;

CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = TextConcat);
