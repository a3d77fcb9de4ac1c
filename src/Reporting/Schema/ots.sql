-- OTS order data: the tables of the DBF folder that the program reads and writes.
CREATE TABLE customer (name CHAR(30), ship_to INT);
CREATE TABLE orders (F_O_N INT, ship_to INT, seq INT, glb_code CHAR(10), rush BOOLEAN, priority BOOLEAN, done BOOLEAN,
  sort_it INT, no_cases INT, order_no CHAR(10), prod_code INT, order_link INT);
CREATE TABLE mspec (prod_code INT, prod_desc CHAR(30), pack_size CHAR(10), case_wgt DOUBLE, bld_no CHAR(10), mach_no INT,
  flv_int INT, gri_nd CHAR(10), inn_er CHAR(10), pack_wt DOUBLE);
-- controll holds one record: the last order number handed out.
CREATE TABLE controll (order_link INT);
INSERT INTO controll (order_link) VALUES (0);
