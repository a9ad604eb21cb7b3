// A rating pool is Core's rating category of a time control (Bullet, Blitz, Rapid, Classical); it travels as a number.
global using RatingPool = BriviNo.Core.Rating.RatingCategory;
