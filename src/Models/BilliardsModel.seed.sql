-- The first rows of a new database, applied by Models/SqliteStore.cs after the schema (ModelGen does not
-- write this file). Role 1 "Giám Đốc" opens every module the module login asks for (ControlBarViewModels
-- 1-7, bill delete/re-open 8, checkout without printing 11; the staff module asks 0); its one account
-- signs in as admin / 1234@ (passwords are kept and compared as typed; the README says to change it in
-- the staff module); the club's row holds the open and close times the pages read. The role's Active stays
-- NULL, which the role editor keeps as built-in (it deletes only roles with Active set); the staff pages read
-- the account's date of birth.
INSERT INTO "UserRoles" ("Id", "Role_Name", "Module_Access", "Active") VALUES (1, 'Giám Đốc', '1,2,3,4,5,6,7,8,11,', NULL);
INSERT INTO "Users" ("Id", "Account", "Password", "Real_Name", "Date_Of_Birth", "Active", "Role", "Salary", "Type_Salary", "Non_Working_Day", "Start_Time", "End_Time", "Created_Date")
VALUES (1, 'admin', '1234@', 'Giám Đốc', '2000-01-01 00:00:00', 0, 1, 0, 1, 0, '2024-01-01 08:00:00', '2024-01-01 23:00:00', '2024-01-01 00:00:00');
INSERT INTO "Club_Info" ("Id", "Club_Name", "Start_Time", "End_Time", "Created_Date") VALUES (1, 'Câu lạc bộ', '2024-01-01 08:00:00', '2024-01-01 23:59:00', '2024-01-01 00:00:00');
