-- Production data: what was made (action) and the machines' cases per minute (effic).
CREATE TABLE action (f_o_n INT, machine INT, act_ion INT, pro_duct INT, cas_es INT);
-- m<n> is the cases per minute of machine n, and of machine n+30.
CREATE TABLE effic (prod_code INT, pack_count INT,
  m0 INT, m1 INT, m2 INT, m3 INT, m4 INT, m5 INT, m6 INT, m7 INT, m8 INT, m9 INT,
  m10 INT, m11 INT, m12 INT, m13 INT, m14 INT, m15 INT, m16 INT, m17 INT, m18 INT, m19 INT,
  m20 INT, m21 INT, m22 INT, m23 INT, m24 INT, m25 INT, m26 INT, m27 INT, m28 INT, m29 INT);
